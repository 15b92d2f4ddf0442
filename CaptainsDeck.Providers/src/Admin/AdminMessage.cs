using System.Text;
using System.Text.Json;
using CaptainsDeck.Core.Operations;

namespace CaptainsDeck.Providers.Admin;

/// <summary>
/// One line of the helper's pipe, either way. Requests (ping, copy, move, delete, mkdir, rename, cancel,
/// answer) go from the app to the helper; replies (done, failed), progress and questions (conflict,
/// folder, fault) come back. <see cref="Id"/> is the request's number, and a question and its answer
/// carry the number of the operation that asks, since an operation asks one thing at a time.
/// </summary>
internal sealed class AdminMessage
{
	public string Kind { get; set; } = "";
	public int Id { get; set; }
	public string[]? Paths { get; set; }
	/// <summary>The target folder; the parent of a new folder; the item to rename; the path a fault or folder conflict is about; the folder a mkdir made or the renamed path.</summary>
	public string? Target { get; set; }
	/// <summary>A new folder's name; a rename's new name; the source of a folder conflict.</summary>
	public string? Name { get; set; }
	public bool Permanently { get; set; }
	public string? Error { get; set; }
	/// <summary>The error was an access refusal, so the other side rebuilds it as one.</summary>
	public bool Denied { get; set; }
	public OperationResult? Result { get; set; }
	public OperationSnapshot? Snapshot { get; set; }
	public ConflictInfo? Conflict { get; set; }
	/// <summary>An answer: the ConflictChoice, FolderChoice or ErrorChoice as a number.</summary>
	public int Choice { get; set; }
	public bool ApplyToAll { get; set; }
	public string? NewName { get; set; }

	/// <summary>Writes the message as one JSON line; the lock keeps lines from interleaving.</summary>
	public static async Task SendAsync(Stream pipe, SemaphoreSlim gate, AdminMessage message)
	{
		var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(message, AdminJson.Default.AdminMessage) + "\n");
		await gate.WaitAsync().ConfigureAwait(false);
		try
		{
			await pipe.WriteAsync(bytes).ConfigureAwait(false);
			await pipe.FlushAsync().ConfigureAwait(false);
		}
		finally { gate.Release(); }
	}

	/// <summary>The message on a line, or null for a line that is not one.</summary>
	public static AdminMessage? Parse(string line)
	{
		try { return JsonSerializer.Deserialize(line, AdminJson.Default.AdminMessage); }
		catch (JsonException) { return null; }
	}
}
