/*
 * Saves an upload receipt as indented JSON in a fixed dot-file under a request's publish output
 * root, and reads it back from the same place. Also declares a record that holds one store upload
 * checkpoint as strings.
 */
using System.Text.Json;

using NextUI.Publish.Execution;
using NextUI.Publish.Model;

namespace NextUI.Publish.Store;

public sealed class StoreReceiptStore
{
	private static readonly JsonSerializerOptions JsonOptions = new()
	{
		WriteIndented = true
	};

	public string GetReceiptPath(AppPublishRequest request) =>
		Path.Combine(AppPublishPathResolver.GetOutputRoot(request), ".nextui.upload-receipt.json");

	public void Save(AppPublishRequest request, StoreUploadReceipt receipt)
	{
		var path = GetReceiptPath(request);
		// Creates the output root when it is missing, so the first save does not fail.
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		File.WriteAllText(path, JsonSerializer.Serialize(receipt, JsonOptions));
	}

	public StoreUploadReceipt? TryLoad(AppPublishRequest request) => TryLoad(GetReceiptPath(request));

	/// <summary>
	/// A missing file gives null instead of throwing, but a file holding invalid JSON still makes
	/// Deserialize throw.
	/// </summary>
	public StoreUploadReceipt? TryLoad(string path) =>
		File.Exists(path)
			? JsonSerializer.Deserialize<StoreUploadReceipt>(File.ReadAllText(path))
			: null;
}

public sealed record StoreUploadCheckpoint(
	string Provider,
	string Platform,
	string ApplicationIdentifier,
	string? ExternalReleaseId,
	string? DisplayVersion,
	string? BuildNumber,
	string State);
