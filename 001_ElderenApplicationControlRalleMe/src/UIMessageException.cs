namespace Elderen.ApplicationControl.RalleMex;

/// <summary>
/// An exception whose message is shown to the user as it is.
/// </summary>
public class UIMessageException : Exception, IUIException
{
	public UIMessageException(string message) : base(message)
	{
	}

	public UIMessageException(string message, Exception innerException) : base(message, innerException)
	{
	}

	public string UIMessage => Message;
}
