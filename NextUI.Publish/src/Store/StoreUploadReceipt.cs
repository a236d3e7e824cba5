namespace NextUI.Publish.Store;

/// <summary>What a store upload left behind, saved next to the artifacts by StoreReceiptStore.</summary>
public sealed record StoreUploadReceipt(
	string Provider,
	string Platform,
	string ApplicationIdentifier,
	string ArtifactPath,
	string? ExternalReleaseId,
	string? DisplayVersion,
	string? BuildNumber,
	DateTimeOffset UploadedAtUtc);
