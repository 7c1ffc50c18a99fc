/*
 * Declares a local EventHandler delegate that takes precedence over System.EventHandler inside
 * this namespace.
 */
using System;

namespace Tordadex.MsiEditor.Wpf.ViewModels
{
	public delegate void EventHandler(object sender, EventArgs e);
}
