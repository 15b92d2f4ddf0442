using System.Net.Sockets;

namespace CaptainsDeck.Providers.Remote;

/// <summary>
/// Whether a failure is one a new connection might avoid.
///
/// A dropped socket, a reset, and a timeout are transient, and an interrupted transfer
/// picks up where it stopped. A missing file, a permission, a rejected password, and a
/// full disk are not, and trying again only makes them later and slower.
/// </summary>
public static class RemoteRetry
{
	/// <summary>
	/// True when <paramref name="ex"/> is worth trying again. False for cancellation, for
	/// anything that has to tell the user something, and for the write conflicts, which a
	/// mistake could loop on for as long as the number of attempts says.
	/// </summary>
	public static bool IsTransient(Exception ex)
	{
		switch (ex)
		{
			// RemoteExistsException is an IOException, so it has to be decided here. Lower down,
			// IOTransient would judge it by its message.
			case OperationCanceledException:
			case RemoteExistsException:
			case FileNotFoundException:
			case DirectoryNotFoundException:
			case UnauthorizedAccessException:
			case Renci.SshNet.Common.SftpPathNotFoundException:
			case Renci.SshNet.Common.SftpPermissionDeniedException:
			case Renci.SshNet.Common.SshAuthenticationException:
				return false;

			case Renci.SshNet.Common.SshConnectionException:
			case Renci.SshNet.Common.SshOperationTimeoutException:
			case SocketException:
			case TimeoutException:
				return true;

			case HttpRequestException http:
				// 429 and 5xx say the server is busy, and no status at all is a broken
				// connection. Every other status goes back as is.
				return http.StatusCode is not { } sc || (int)sc >= 500 || sc == System.Net.HttpStatusCode.TooManyRequests;

			// This sits above the FtpException case it derives from, so a 5xx reply stops instead
			// of counting as transient. A reply with no completion code is not retried.
			case FluentFTP.Exceptions.FtpCommandException cmd:
				// 4xx is "try again", 5xx is "no".
				return cmd.CompletionCode?.StartsWith('4') == true;

			case FluentFTP.Exceptions.FtpException:
				return true;

			// Only SshException kinds not named above reach this. One with no inner cause is never
			// retried.
			case Renci.SshNet.Common.SshException sshEx:
				return sshEx.InnerException != null && IsTransient(sshEx.InnerException);

			case IOException io:
				return IOTransient(io);

			default:
				return false;
		}
	}

	private static bool IOTransient(IOException io)
	{
		// A wrapped cause decides. A socket error inside an IOException retries, and a
		// cancellation inside one does not.
		if (io.InnerException != null) return IsTransient(io.InnerException);

		// The low 16 bits of HResult hold the Windows error code: 0x80070070 & 0xFFFF is 0x70,
		// which is 112.
		var code = io.HResult & 0xFFFF;
		if (code is 39 or 112) return false;   // the disk is full

		// SSH.NET reports a closed channel as one, and a timeout is one.
		var text = io.Message;
		return text.Contains("connection", StringComparison.OrdinalIgnoreCase)
			|| text.Contains("timed out", StringComparison.OrdinalIgnoreCase)
			|| text.Contains("reset", StringComparison.OrdinalIgnoreCase)
			|| text.Contains("didn't answer", StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Downloads, and on a retry carries on from the partial file where the protocol
	/// allows it, and otherwise starts the file again.
	/// </summary>
	public static void Download(
		IRemoteSession s, string remote, string local,
		Action<long> soFar, RetryOptions retry, CancellationToken ct)
	{
		// attempt only grows in the catch, so Attempts of 3 means one try and up to three more.
		// With retry null the filter lets the first failure through, which is why retry is only
		// read once attempt is above zero.
		for (var attempt = 0; ; )
		{
			try
			{
				if (attempt > 0 && retry.Resume &&
					s is IResumableTransfer r &&
					File.Exists(local))
				{
					var have = new FileInfo(local).Length;
					// Resumes only when the partial file has at least ResumeFrom bytes and the
					// server's copy is larger. Otherwise the whole file comes again.
					if (have >= retry.ResumeFrom && r.RemoteSize(remote) > have)
					{
						r.DownloadFrom(remote, local, have, soFar, ct);
						return;
					}
				}

				s.Download(remote, local, soFar, ct);
				return;
			}
			catch (Exception ex) when (
				retry != null && attempt < retry.Attempts &&
				!ct.IsCancellationRequested && IsTransient(ex))
			{
				attempt++;
				retry.Retrying?.Invoke(remote, attempt, ex);
				Wait(retry.Delay(attempt), ct);
			}
		}
	}

	/// <summary>
	/// As Download, carrying on from the part already on the server where the protocol
	/// allows it, and otherwise sending the file again.
	/// </summary>
	public static void Upload(
		IRemoteSession s, string local, string remote,
		Action<long> soFar, RetryOptions retry, CancellationToken ct)
	{
		long length = -1;

		for (var attempt = 0; ; )
		{
			try
			{
				if (attempt > 0 && retry.Resume &&
					s is IResumableTransfer r)
				{
					// The local length is read once, on the first retry, and kept for the retries
					// after it.
					if (length < 0) length = new FileInfo(local).Length;
					var have = r.RemoteSize(remote);
					// Nothing on the server, or as much as the local file or more, sends the whole
					// file again.
					if (length >= retry.ResumeFrom && have > 0 && have < length)
					{
						r.UploadFrom(local, remote, have, soFar, ct);
						return;
					}
				}

				s.Upload(local, remote, soFar, ct);
				return;
			}
			catch (Exception ex) when (
				retry != null && attempt < retry.Attempts &&
				!ct.IsCancellationRequested && IsTransient(ex))
			{
				attempt++;
				retry.Retrying?.Invoke(remote, attempt, ex);
				Wait(retry.Delay(attempt), ct);
			}
		}
	}

	private static void Wait(TimeSpan t, CancellationToken ct)
	{
		if (t <= TimeSpan.Zero) return;
		// WaitOne returns early on cancellation. The throw then leaves the loop, because it comes
		// from inside the catch, where no filter sees it.
		ct.WaitHandle.WaitOne(t);
		ct.ThrowIfCancellationRequested();
	}
}
