/*
 * Carries a raw OAuth2 redirect from one process to a waiting one over a named pipe named after
 * the response's state value. The waiting side calls RunServerAndWaitResponse with that state as
 * Name. The redirect handler calls ProcessOAuth2RedirectAndSendToIpcServer, which parses the
 * response, checks its state and writes the raw text to the pipe of that name. The server must
 * already be listening.
 */
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

using Duende.IdentityModel.Client;

namespace Elderen.ApplicationControl.RalleMex.Authenticators.OAuth2;

internal class OAuth2RedirectIpcManager
{
	public string Name { get; }
	/// <summary>
	/// Used as whole milliseconds.
	/// </summary>
	public TimeSpan ClientToServerConnectionTimeout { get; set; } = TimeSpan.FromSeconds(1);

	public OAuth2RedirectIpcManager(string name)
	{
		Name = name ?? throw new ArgumentNullException(nameof(name));
	}

	public async Task<string?> RunServerAndWaitResponse(CancellationToken token = default)
	{
		PipeSecurity ps = new();

		// The new PipeSecurity starts empty, so these two rules are its only entries: read/write
		// for the current user and full control for the owner.
		PipeAccessRule userAccessRule = new(System.Security.Principal.WindowsIdentity.GetCurrent().User!, PipeAccessRights.ReadWrite, AccessControlType.Allow);

		ps.AddAccessRule(userAccessRule);
		ps.AddAccessRule(new PipeAccessRule(System.Security.Principal.WindowsIdentity.GetCurrent().Owner!, PipeAccessRights.FullControl, AccessControlType.Allow));

		using NamedPipeServerStream server = new(
			Name,
			PipeDirection.InOut,
			1,
			PipeTransmissionMode.Byte,
			PipeOptions.Asynchronous,
			1024,
			1024,
			ps);

		await server.WaitForConnectionAsync(token);

		using StreamReader sr = new(server);
		// ReadToEndAsync finishes only when the client disposes its stream, so the whole redirect
		// arrives as one string.
		string? message = await sr.ReadToEndAsync();

		return message;
	}

	public static void ProcessOAuth2RedirectAndSendToIpcServer(string rawArgs)
	{
		if (rawArgs is null)
			throw new ArgumentNullException(nameof(rawArgs), "No state on the Auth2Redirect response.");
		if (string.IsNullOrWhiteSpace(rawArgs))
			throw new ArgumentException("No state on the Auth2Redirect response. " + rawArgs, nameof(rawArgs));
		var authorizeResponse = new AuthorizeResponse(rawArgs);
		if (authorizeResponse.IsError || string.IsNullOrWhiteSpace(authorizeResponse.State))
			throw new ApplicationException("Error: Invalid state on the Auth2Redirect response. " + rawArgs + " - "
					+ authorizeResponse.Error + " - " + authorizeResponse.ErrorDescription);

		OAuth2RedirectIpcManager oAuth2RedirectIpcManager = new(authorizeResponse.State);
		oAuth2RedirectIpcManager.RunClient(rawArgs);
	}

	private void RunClient(string data)
	{
		using NamedPipeClientStream pipeStream = new(".", Name, PipeDirection.Out);
		// Connect throws a TimeoutException if no server accepts in time; the default of one
		// second becomes 1000 milliseconds.
		pipeStream.Connect((int)ClientToServerConnectionTimeout.TotalMilliseconds);

		using StreamWriter sw = new(pipeStream) { AutoFlush = true };
		sw.Write(data);
	}
}
