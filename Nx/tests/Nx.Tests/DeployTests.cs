using System.Diagnostics;
using System.Text.Json.Nodes;
using Nx.Deploy;
using Nx.Engine;
using static Nx.Tests.NxRunner;

namespace Nx.Tests;

/// <summary>
/// nx deploy against real programs (Debian's sshd on loopback, rsync, nginx) and the docker and
/// systemctl stand-ins. The fixture starts one sshd for the class.
/// </summary>
public class DeployFixture : IDisposable
{
    public string State { get; } = TempDir(null);
    /// <summary>
    /// Chosen once, passed to the start script as LOOPBACK_SSH_PORT and written into each sample
    /// nx.json.
    /// </summary>
    public int SshPort { get; } = FreePort();
    public string Stubs { get; } = Path.Combine(RepoRoot, "stubs");

    public DeployFixture()
    {
        var start = new ProcessStartInfo("bash", [Path.Combine(Stubs, "loopback-ssh.sh"), "start", State])
        {
            RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true
        };
        start.Environment["LOOPBACK_SSH_PORT"] = SshPort.ToString();
        // A failed start fails the whole class, with the script's output as the message.
        var result = Exec(start);
        Assert.True(result.ExitCode == 0, result.Output + result.Error);
    }

    public Dictionary<string, string> Env => new()
    {
        ["PATH"] = $"{State}/bin:{Stubs}:{Environment.GetEnvironmentVariable("PATH")}",
        ["DOCKER_STANDIN_STATE"] = Path.Combine(State, "local-docker"),
        ["SYSTEMCTL_STANDIN_STATE"] = Path.Combine(State, "local-systemd")
    };

    /// <summary>
    /// Tests treat the last line of this file as the most recent remote docker command.
    /// </summary>
    public string RemoteDockerLog => Path.Combine(State, "remote-docker/calls.log");

    /// <summary>
    /// Stops the sshd through the same script; the result is not checked.
    /// </summary>
    public void Dispose() => Exec(new ProcessStartInfo("bash", [Path.Combine(Stubs, "loopback-ssh.sh"), "stop", State]) { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true });
}

public class DeployTests(DeployFixture fixture) : IClassFixture<DeployFixture>
{
    /// <summary>
    /// Runs args[0] directly with the remaining args, in dir.
    /// </summary>
    private static NxResult Sh(string dir, params string[] args) =>
        Exec(new ProcessStartInfo(args[0], args[1..]) { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true });

    /// <summary>A committed web app with a docker-compose target "web" (ssh to the loopback sshd) and a local service target "svc".</summary>
    private (string Root, string AppRoot) Sample(int healthPort = 1)
    {
        var root = TempDir(null);
        var appRoot = Path.Combine(root, "remote");
        // dotnet new and restore run the real SDK, so each Sample call depends on the SDK and its
        // templates.
        Assert.Equal(0, Sh(root, "dotnet", "new", "web", "-o", "WebApp").ExitCode);
        Assert.Equal(0, Sh(root, "dotnet", "restore", "WebApp").ExitCode);
        Write(root, "Directory.Build.props", "<Project><PropertyGroup><Version>1.2.3</Version></PropertyGroup></Project>");
        // artifacts/ and remote/ are ignored so prebuild output and the deployed copies under
        // remote/ do not make the git tree dirty.
        Write(root, ".gitignore", "bin/\nobj/\nartifacts/\nremote/\n");
        Write(root, "Dockerfile", "FROM scratch\n");
        Write(root, "deploy/docker-compose.yml", "services:\n  web:\n    image: nxdemo/web:latest\n");
        Write(root, "docker-compose.package.yml", "services:\n  web:\n    command: dotnet /app/WebApp.dll\n");
        Write(root, ".env.prod", "X=1\n");
        // web/prod deploys over ssh to the fixture's sshd into remote/app, and staging has no
        // hosts. svc/local deploys locally into remote/svc, with its health check on healthPort.
        // That port defaults to 1; the service test passes a port it serves itself.
        Write(root, "nx.json", $$"""
            { "name": "Sample",
              "deployTargets": {
                "web": { "kind": "docker-compose", "displayName": "Sample Web", "project": "WebApp/WebApp.csproj", "defaultEnvironment": "prod",
                  "environments": {
                    "prod": { "transport": "ssh", "hosts": [ { "host": "127.0.0.1", "user": "root", "port": {{fixture.SshPort}}, "os": "debian" } ],
                      "appRoot": "{{appRoot}}/app",
                      "docker": { "image": "nxdemo/web:latest", "composeFiles": ["deploy/docker-compose.yml"],
                        "packageComposeFiles": ["docker-compose.package.yml"], "supportFiles": [".env.prod"],
                        "ensureWritableDirectories": ["shared/logs"], "preBuildCommands": ["echo prebuild-ran > artifacts/prebuild.txt"] } },
                    "staging": { "transport": "ssh", "appRoot": "/srv/staging", "docker": { "image": "nxdemo/web:latest", "composeFiles": ["deploy/docker-compose.yml"] } } } },
                "svc": { "kind": "aspnet-service", "project": "WebApp/WebApp.csproj",
                  "environments": { "local": { "transport": "local", "appRoot": "{{appRoot}}/svc", "serviceName": "nxdemo-svc", "listenUrl": "http://[::]:5000",
                                               "healthCheckUrl": "http://127.0.0.1:{{healthPort}}/" } } } } }
            """);
        // The prebuild command redirects into artifacts, so the folder must exist; being ignored,
        // it is not committed.
        Directory.CreateDirectory(Path.Combine(root, "artifacts"));
        Assert.Equal(0, Sh(root, "git", "init", "-q").ExitCode);
        Commit(root);
        return (root, appRoot);
    }

    private static void Commit(string root)
    {
        Sh(root, "git", "add", "-A");
        // Identity is passed with -c so the commit works without a global git config.
        Assert.Equal(0, Sh(root, "git", "-c", "user.email=t@example.invalid", "-c", "user.name=t", "commit", "-qm", "change").ExitCode);
    }

    private static Process Serve(int port, string text)
    {
        var dir = TempDir(null);
        File.WriteAllText(Path.Combine(dir, "index.html"), text);
        var server = Process.Start(new ProcessStartInfo("python3", ["-m", "http.server", port.ToString(), "--bind", "127.0.0.1"])
        {
            WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true
        })!;
        using var http = new HttpClient();
        for (var i = 0; i < 40; i++)
        {
            try { http.GetStringAsync($"http://127.0.0.1:{port}/").GetAwaiter().GetResult(); break; }
            catch (HttpRequestException) { Thread.Sleep(100); }
        }
        return server;
    }

    [Fact]
    public void List_shows_each_target_environment_and_whether_it_is_ready()
    {
        var (root, _) = Sample();
        var list = Run(root, fixture.Env, "deploy");
        Assert.Equal(0, list.ExitCode);
        // The regex only needs the start of the kind name after the svc row's separator.
        Assert.Matches(@"svc\s*│ aspnet-se", list.Text);
        // Split length minus one counts occurrences: two environments must report Ready, and the
        // host-less one reports Needs.
        Assert.Equal(2, list.Text.Split("Ready").Length - 1);
        Assert.Contains("Needs", list.Text);
        // deploy alone and deploy list must print identical output.
        Assert.Equal(list.Output, Run(root, fixture.Env, "deploy", "list").Output);
        // A fresh TempDir() project without deployTargets gets the no-targets message.
        Assert.Contains("当前仓库没有配置 deployTargets。", Run(TempDir(), "deploy").Output);
    }

    [Fact]
    public void Docker_compose_target_deploys_images_packages_and_restarts_over_ssh()
    {
        var (root, appRoot) = Sample();
        var env = fixture.Env;
        var noImage = Run(root, env, "deploy", "web");
        Assert.True(noImage.ExitCode == 1 && noImage.Has("No such image"), noImage.Output);

        // full must build locally (the local log shows build -f) and load the image remotely with
        // load -i. It must take the compose stack down, copy the compose file and write deploy
        // metadata under app/shared.
        var full = Run(root, env, "deploy", "web", "--strategy", "full");
        Assert.True(full.ExitCode == 0 && full.Has("部署完成: web/prod"), full.Output + full.Error);
        var remote = File.ReadAllText(fixture.RemoteDockerLog);
        Assert.Contains("load -i nxdemo-web-latest-", remote);
        Assert.Contains("compose -f deploy/docker-compose.yml down --remove-orphans", remote);
        Assert.True(File.Exists(Path.Combine(appRoot, "app/shared/.nextui-deploy.json")));
        Assert.True(File.Exists(Path.Combine(appRoot, "app/deploy/docker-compose.yml")));
        Assert.Contains("build -f", File.ReadAllText(Path.Combine(env["DOCKER_STANDIN_STATE"], "calls.log")));

        // package must create a releases/ folder holding WebApp.dll and point the current link at
        // it. Its last remote call recreates only web, with the package compose file added.
        var package = Run(root, env, "deploy", "web", "--strategy", "package");
        Assert.True(package.ExitCode == 0, package.Output + package.Error);
        var current = new FileInfo(Path.Combine(appRoot, "app/current")).LinkTarget!;
        Assert.StartsWith("releases/", current);
        Assert.True(File.Exists(Path.Combine(appRoot, "app", current, "WebApp.dll")));
        Assert.EndsWith("compose -f deploy/docker-compose.yml -f docker-compose.package.yml up -d --no-build --force-recreate web", File.ReadAllLines(fixture.RemoteDockerLog)[^1]);
        // preBuildCommands run in the repository root, as the relative artifacts path shows.
        Assert.Equal("prebuild-ran", File.ReadAllText(Path.Combine(root, "artifacts/prebuild.txt")).Trim());

        // With the commit unchanged the host is skipped, and --force deploys it again.
        Assert.True(Run(root, env, "deploy", "web").Has("跳过 root@127.0.0.1:"));
        Assert.Contains("部署 root@127.0.0.1", Run(root, env, "deploy", "web", "--force").Output);
        // The restart strategy must end with a compose restart and nothing after it.
        Run(root, env, "deploy", "web", "--strategy", "restart");
        Assert.EndsWith("compose -f deploy/docker-compose.yml restart", File.ReadAllLines(fixture.RemoteDockerLog)[^1]);

        // The current call count is kept so that only the dry run's new calls are checked.
        var calls = File.ReadAllLines(fixture.RemoteDockerLog).Length;
        // Extra.cs makes the tree dirty. The dry run still succeeds, and its new remote calls may
        // only be ps --status or --version.
        Write(root, "WebApp/Extra.cs", "class Extra {}");
        var dry = Run(root, env, "deploy", "web", "--dry-run");
        Assert.True(dry.ExitCode == 0 && dry.Has("dry-run 模式未执行实际部署。") && dry.Has("dry-run: ssh"), dry.Output);
        Assert.True(File.ReadAllLines(fixture.RemoteDockerLog).Skip(calls).All(line => line.Contains("ps --status") || line.Contains("--version")));
        // The dirty tree blocks a real deploy until --ignore-git is given.
        var dirty = Run(root, env, "deploy", "web");
        Assert.True(dirty.ExitCode == 1 && dirty.Has("--ignore-git"), dirty.Output);
        Assert.Equal(0, Run(root, env, "deploy", "web", "--ignore-git").ExitCode);
    }

    [Fact]
    public void Service_target_publishes_flips_current_restarts_and_guards_downgrades()
    {
        // The python server answers on the health port, so the health check can pass.
        var port = FreePort();
        var (root, appRoot) = Sample(port);
        using var app = Serve(port, "Hello World!");
        try
        {
            var env = fixture.Env;
            var deploy = Run(root, env, "deploy", "svc");
            Assert.True(deploy.ExitCode == 0 && deploy.Has("健康检查通过") && deploy.Has("部署完成: svc/local"), deploy.Output + deploy.Error);
            Assert.True(File.Exists(Path.Combine(appRoot, "svc/current/WebApp.dll")));
            Assert.Equal("active", File.ReadAllText(Path.Combine(env["SYSTEMCTL_STANDIN_STATE"], "nxdemo-svc")).Trim());
            Assert.Contains("restart nxdemo-svc", File.ReadAllText(Path.Combine(env["SYSTEMCTL_STANDIN_STATE"], "calls.log")));
            // A second deploy of the same commit is skipped.
            Assert.True(Run(root, env, "deploy", "svc").Has("跳过 local:"));
            var status = Run(root, env, "deploy", "status", "svc");
            Assert.True(status.Has("Listen URL: http://[::]:5000") && status.Has("active"), status.Output);
            // --strategy full must exit 1 for the service target.
            Assert.Equal(1, Run(root, env, "deploy", "svc", "--strategy", "full").ExitCode);

            // Lowering Version to 1.2.2 and committing makes the next deploy a downgrade. It is
            // refused without --allow-downgrade, and afterwards the current release metadata
            // records 1.2.2.
            Write(root, "Directory.Build.props", "<Project><PropertyGroup><Version>1.2.2</Version></PropertyGroup></Project>");
            Commit(root);
            var down = Run(root, env, "deploy", "svc");
            Assert.True(down.ExitCode == 1 && down.Has("--allow-downgrade"), down.Output);
            Assert.Equal(0, Run(root, env, "deploy", "svc", "--allow-downgrade").ExitCode);
            Assert.Contains("\"displayVersion\": \"1.2.2\"", File.ReadAllText(Path.Combine(appRoot, "svc/current/.nextui-deploy.json")));
        }
        finally
        {
            app.Kill();
        }
    }

    [Fact]
    public void Proxy_config_renders_and_proxy_sync_installs_tests_and_restores_nginx_configs()
    {
        var appPort = FreePort();
        var (root, _) = Sample();
        // An 8-hex-character random suffix keeps the config file and server_name unique, since
        // they go into the system's /etc/nginx/conf.d.
        var name = "nx" + Guid.NewGuid().ToString("N")[..8];
        var configPath = $"/etc/nginx/conf.d/{name}.conf";
        // prod stays part of nxJson, so each later change to prod takes effect when nxJson is
        // written out again.
        var nxJson = JsonNode.Parse(File.ReadAllText(Path.Combine(root, "nx.json")))!;
        var prod = nxJson["deployTargets"]!["web"]!["environments"]!["prod"]!;
        prod["publicOrigin"] = $"http://{name}.local";
        prod["listenUrl"] = $"http://127.0.0.1:{appPort}";
        // The proxy runs on the local host with shell status and reload commands and one extra
        // request header.
        prod["proxy"] = JsonNode.Parse($$"""
            { "kind": "nginx", "configPath": "{{configPath}}", "hosts": [ { "host": "local" } ],
              "statusCommand": "pgrep -x nginx >/dev/null && echo active || echo inactive",
              "reloadCommand": "nginx -s reload 2>/dev/null || nginx", "proxySetHeaders": { "X-Nx-Demo": "1" } }
            """);
        File.WriteAllText(Path.Combine(root, "nx.json"), nxJson.ToJsonString());
        var env = fixture.Env;

        var rendered = Run(root, env, "deploy", "proxy-config", "web");
        // The rendered config must name the host and list the app URL as an upstream server. It
        // must proxy to web_prod and carry the extra header.
        Assert.True(rendered.Has($"server_name {name}.local;") && rendered.Has($"server 127.0.0.1:{appPort};") && rendered.Has("proxy_pass http://web_prod;") && rendered.Has("X-Nx-Demo"), rendered.Output);

        using var app = Serve(appPort, "Hello World!");
        try
        {
            var sync = Run(root, env, "deploy", "proxy-sync", "web");
            Assert.True(sync.ExitCode == 0 && sync.Has("proxy 已同步: web/prod"), sync.Output + sync.Error);
            using var http = new HttpClient();
            // The request goes to nginx on port 80 with the Host header set, so the app's page
            // must come back through the proxy.
            var request = new HttpRequestMessage(HttpMethod.Get, "http://127.0.0.1/");
            request.Headers.Host = $"{name}.local";
            Assert.Equal("Hello World!", http.Send(request).Content.ReadAsStringAsync().Result);
            var status = Run(root, env, "deploy", "status", "web");
            Assert.True(status.Has("active") && status.Has("nginx version:") && status.Has("nginx/1.") && status.Has("present"), status.Output);

            // With an https origin the rendered config listens on 443 with ssl. The sync then
            // exits 1, and the installed config must be left as it was.
            var before = File.ReadAllText(configPath);
            prod["publicOrigin"] = $"https://{name}.local";
            File.WriteAllText(Path.Combine(root, "nx.json"), nxJson.ToJsonString());
            Assert.True(Run(root, env, "deploy", "proxy-config", "web").Has("listen 443 ssl http2;"));
            var broken = Run(root, env, "deploy", "proxy-sync", "web");
            Assert.Equal(1, broken.ExitCode);
            Assert.Equal(before, File.ReadAllText(configPath));

            // The proxy moves to the ssh host without reloadCommand. The dry run shows scp and
            // writes nothing, the real sync writes the file, and the reload appears in the remote
            // systemctl log.
            prod["publicOrigin"] = $"http://{name}.local";
            prod["proxy"]!["hosts"] = JsonNode.Parse($$"""[ { "host": "127.0.0.1", "user": "root", "port": {{fixture.SshPort}} } ]""");
            prod["proxy"]!.AsObject().Remove("reloadCommand");
            File.WriteAllText(Path.Combine(root, "nx.json"), nxJson.ToJsonString());
            File.Delete(configPath);
            Assert.True(Run(root, env, "deploy", "proxy-sync", "web", "--dry-run").Has("dry-run: scp"));
            Assert.False(File.Exists(configPath));
            var remote = Run(root, env, "deploy", "proxy-sync", "web");
            Assert.True(remote.ExitCode == 0 && File.Exists(configPath), remote.Output + remote.Error);
            Assert.Contains("reload nginx", File.ReadAllText(Path.Combine(fixture.State, "remote-systemd/calls.log")));

            // Without publicOrigin, proxy-config exits 1.
            prod.AsObject().Remove("publicOrigin");
            File.WriteAllText(Path.Combine(root, "nx.json"), nxJson.ToJsonString());
            Assert.Equal(1, Run(root, env, "deploy", "proxy-config", "web").ExitCode);
        }
        finally
        {
            // Stops the app server, removes the installed config and tells nginx to quit, even
            // when an assertion failed.
            app.Kill();
            File.Delete(configPath);
            Sh("/", "nginx", "-s", "quit");
        }
    }

    [Fact]
    public void Validation_reports_each_missing_setting()
    {
        // An ssh environment with no hosts and no docker section; with requireHosts false, the
        // issues must include the missing docker configuration message.
        var noHosts = new NxDeployEnvironment { Transport = "ssh", AppRoot = "/srv/a" };
        var docker = DockerComposeDeployer.ValidateConfiguration(new ResolvedDeployTarget("web", "prod", new NxDeployTarget { Kind = "docker-compose", ProjectPath = "a" }, noHosts), requireHosts: false);
        Assert.Contains(docker, i => i.Contains("缺少 docker 配置"));
    }
}
