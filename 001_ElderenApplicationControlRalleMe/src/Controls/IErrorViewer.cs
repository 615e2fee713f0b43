/*
 * Contract for handing a WPF dependency object to an error viewer.
 */
using System.Windows;

namespace Elderen.ApplicationControl.RalleMex.Controls;

public interface IErrorViewer
{
	void SetElement(DependencyObject element);
} 
