/*
 * Sealed Button subclass that adds no behaviour to the base Button.
 */
using Microsoft.Maui.Controls;

namespace FireDB.Controls;

public sealed class LeftAlignedButton : Button
{
  public LeftAlignedButton()
  {
  }
}
