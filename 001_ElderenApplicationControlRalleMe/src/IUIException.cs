/*
 * Exception contract, built on the COM _Exception interface, that adds a user-facing message.
 */
using System.Runtime.InteropServices;

namespace Elderen.ApplicationControl.RalleMex;

public interface IUIException : _Exception
{
	string UIMessage { get; } 
}
