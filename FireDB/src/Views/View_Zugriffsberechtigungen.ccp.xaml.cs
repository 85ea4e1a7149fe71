/*
 * Adds a private, sealed, partial nested class ccp whose constructor does nothing.
 */
using System.Collections.Concurrent;

namespace FireDB.Views;

public partial class View_Zugriffsberechtigungen : ContentView
{
	private sealed partial class ccp
	{
		public ccp() { }
	}
}
