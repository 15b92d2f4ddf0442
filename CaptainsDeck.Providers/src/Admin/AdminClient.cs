using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using CaptainsDeck.Core.Operations;

namespace CaptainsDeck.Providers.Admin;

/// <summary>
/// The app's end of the administrator helper (<see cref="AdminServer"/>): copy, move and delete run
/// there, elevated, while their questions come back to <see cref="Prompt"/> and their progress to
/// <see cref="Snapshot"/>.
/// </summary>
public sealed class AdminClient : IOperationRunner, IAsyncDisposable
{
	/// <summary>How long the helper gets to open its pipe once it has started.</summary>
	private static readonly TimeSpan s_connectWait = TimeSpan.FromSeconds(30);
	/// <summary>Windows' ERROR_CANCELLED: the UAC prompt was declined.</summary>
	private const int ErrorCancelled = 1223;

	private readonly NamedPipeClientStream _pipe;
	private readonly SemaphoreSlim _writeGate = new(1, 1);
	private readonly ConcurrentDictionary<int, (TaskCompletionSource<AdminMessage> Reply, CancellationToken Ct)> _pending = new();
	private readonly Task _reading;
	private int _ids;
	private volatile bool _closed;
	private volatile OperationSnapshot _snapshot = OperationSnapshot.Empty;

	private AdminClient(NamedPipeClientStream pipe, int serverProcessId)
	{
		_pipe = pipe;
		ServerProcessId = serverProcessId;
		_reading = Task.Run(ReadAsync);
	}

	public int ServerProcessId { get; }
	public bool IsConnected => !_closed && _pipe.IsConnected;
	/// <summary>Raised once, on a reader thread, when the helper's pipe closes.</summary>
	public event Action? Disconnected;
	/// <summary>Answers the helper's questions. The app points it at the job that runs next.</summary>
	public IOperationPrompt? Prompt { get; set; }
	public OperationSnapshot Snapshot => _snapshot;

	/// <summary>
	/// Starts the helper (this program with <c>--admin-helper</c>), with UAC when <paramref name="elevate"/>,
	/// as a plain child process otherwise, and connects to it. A declined UAC prompt is an
	/// <see cref="OperationCanceledException"/>; <paramref name="logPath"/> replaces the helper's default log.
	/// </summary>
	public static async Task<AdminClient> StartElevatedAsync(string exePath, CancellationToken ct, bool elevate, string? logPath = null)
	{
		// The pipe's name is random, so only this process knows where its helper listens.
		var pipe = "CaptainsDeck.Admin." + Guid.NewGuid().ToString("N");
		var args = HelperArguments(pipe, logPath).ToList();
		// Run as `dotnet App.dll`, the process path is the host; the helper is the same .dll under the same host.
		if (Path.GetFileNameWithoutExtension(exePath) == "dotnet") exePath = Environment.GetCommandLineArgs()[0];
		if (exePath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
		{
			args.Insert(0, exePath);
			exePath = Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet" ? Environment.ProcessPath! : "dotnet";
		}
		var info = new ProcessStartInfo(exePath, string.Join(' ', args.Select(a => "\"" + a + "\""))) { UseShellExecute = elevate };
		if (elevate) info.Verb = "runas";
		int pid;
		try
		{
			using var process = Process.Start(info);
			pid = process?.Id ?? 0;
		}
		catch (Win32Exception e) when (e.NativeErrorCode == ErrorCancelled)
		{
			throw new OperationCanceledException(e.Message, e);
		}
		return await ConnectAsync(pipe, pid, ct);
	}

	/// <summary>What the helper is started with, <c>--admin-helper</c> first, as its Main receives it.</summary>
	internal static string[] HelperArguments(string pipe, string? logPath)
		=> logPath is null
			? ["--admin-helper", pipe, Environment.ProcessId.ToString()]
			: ["--admin-helper", pipe, Environment.ProcessId.ToString(), logPath];

	internal static async Task<AdminClient> ConnectAsync(string pipeName, int serverProcessId, CancellationToken ct)
	{
		var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
		try { await pipe.ConnectAsync((int)s_connectWait.TotalMilliseconds, ct); }
		catch
		{
			await pipe.DisposeAsync();
			throw;
		}
		return new AdminClient(pipe, serverProcessId);
	}

	public Task<OperationResult> CopyAsync(IReadOnlyList<string> sources, string targetDirectory, CancellationToken ct = default)
		=> RunAsync(new AdminMessage { Kind = "copy", Paths = [.. sources], Target = targetDirectory }, ct);

	public Task<OperationResult> MoveAsync(IReadOnlyList<string> sources, string targetDirectory, CancellationToken ct = default)
		=> RunAsync(new AdminMessage { Kind = "move", Paths = [.. sources], Target = targetDirectory }, ct);

	public Task<OperationResult> DeleteAsync(IReadOnlyList<string> paths, bool permanently, CancellationToken ct = default)
		=> RunAsync(new AdminMessage { Kind = "delete", Paths = [.. paths], Permanently = permanently }, ct);

	/// <summary>Makes <paramref name="name"/> in <paramref name="parent"/> and returns the folder's full path.</summary>
	public async Task<string> CreateDirectoryAsync(string parent, string name)
		=> (await RequestAsync(new AdminMessage { Kind = "mkdir", Target = parent, Name = name }, default)).Target!;

	/// <summary>Renames <paramref name="path"/> to <paramref name="newName"/> and returns its new full path.</summary>
	public async Task<string> RenameAsync(string path, string newName)
		=> (await RequestAsync(new AdminMessage { Kind = "rename", Target = path, Name = newName }, default)).Target!;

	/// <summary>Keeps the helper from ending itself for idleness; throws <see cref="IOException"/> when it is gone.</summary>
	public Task PingAsync() => RequestAsync(new AdminMessage { Kind = "ping" }, default);

	private async Task<OperationResult> RunAsync(AdminMessage request, CancellationToken ct)
	{
		_snapshot = OperationSnapshot.Empty;
		return (await RequestAsync(request, ct)).Result ?? new OperationResult();
	}

	private async Task<AdminMessage> RequestAsync(AdminMessage request, CancellationToken ct)
	{
		request.Id = Interlocked.Increment(ref _ids);
		var reply = new TaskCompletionSource<AdminMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
		_pending[request.Id] = (reply, ct);
		try
		{
			// Checked after the request is registered, so a pipe that closes meanwhile still fails it.
			if (_closed) throw Gone();
			await AdminMessage.SendAsync(_pipe, _writeGate, request);
			// Cancelling asks the helper to stop; the operation still replies, with Cancelled set.
			AdminMessage answer;
			using (ct.Register(() => _ = SendQuietly(new AdminMessage { Kind = "cancel", Id = request.Id })))
				answer = await reply.Task;
			if (answer.Kind == "failed")
				throw answer.Denied ? new UnauthorizedAccessException(answer.Error) : new IOException(answer.Error);
			return answer;
		}
		finally { _pending.TryRemove(request.Id, out _); }
	}

	private async Task ReadAsync()
	{
		try
		{
			using var reader = new StreamReader(_pipe, leaveOpen: true);
			while (await reader.ReadLineAsync() is { } line)
			{
				if (AdminMessage.Parse(line) is not { } m) continue;
				switch (m.Kind)
				{
					case "progress":
						_snapshot = m.Snapshot ?? _snapshot;
						break;
					case "done" or "failed":
						if (_pending.TryGetValue(m.Id, out var p)) p.Reply.TrySetResult(m);
						break;
					default:
						// A question waits for the user; the reader goes on meanwhile.
						_ = AnswerAsync(m);
						break;
				}
			}
		}
		catch (Exception e) when (e is IOException or ObjectDisposedException) { }
		_closed = true;
		foreach (var p in _pending.Values) p.Reply.TrySetException(Gone());
		Disconnected?.Invoke();
	}

	/// <summary>Puts one of the helper's questions to <see cref="Prompt"/> and sends back its decision.</summary>
	private async Task AnswerAsync(AdminMessage question)
	{
		var ct = _pending.TryGetValue(question.Id, out var p) ? p.Ct : CancellationToken.None;
		var answer = new AdminMessage { Kind = "answer", Id = question.Id };
		try
		{
			var prompt = Prompt ?? throw new InvalidOperationException("No prompt is set.");
			switch (question.Kind)
			{
				case "conflict":
					var c = await prompt.ResolveConflictAsync(question.Conflict!, ct);
					(answer.Choice, answer.ApplyToAll, answer.NewName) = ((int)c.Choice, c.ApplyToAll, c.NewName);
					break;
				case "folder":
					var f = await prompt.ResolveFolderConflictAsync(question.Name!, question.Target!, ct);
					(answer.Choice, answer.ApplyToAll, answer.NewName) = ((int)f.Choice, f.ApplyToAll, f.NewName);
					break;
				default:
					Exception error = question.Denied ? new UnauthorizedAccessException(question.Error) : new IOException(question.Error);
					var e = await prompt.ResolveErrorAsync(question.Target!, error, ct);
					(answer.Choice, answer.ApplyToAll) = ((int)e.Choice, e.ApplyToAll);
					break;
			}
		}
		// The helper has been told to cancel and no longer waits for this answer.
		catch (OperationCanceledException) { return; }
		// A question nobody can answer cancels the operation rather than leave the helper waiting.
		catch (Exception)
		{
			answer.Choice = question.Kind switch
			{
				"conflict" => (int)ConflictChoice.Cancel,
				"folder" => (int)FolderChoice.Cancel,
				_ => (int)ErrorChoice.Cancel,
			};
		}
		await SendQuietly(answer);
	}

	private async Task SendQuietly(AdminMessage m)
	{
		try { await AdminMessage.SendAsync(_pipe, _writeGate, m); }
		catch (Exception e) when (e is IOException or ObjectDisposedException) { }
	}

	private static IOException Gone() => new("The administrator helper has ended.");

	/// <summary>Closing the pipe ends the helper.</summary>
	public async ValueTask DisposeAsync()
	{
		await _pipe.DisposeAsync();
		await _reading;
	}
}
