using System;
using System.Windows.Forms;
using DraneRia.UI.Rendering;
using DraneRia.UI.Theme;

namespace DraneRia.UI.Forms;

/// <summary>
/// Base class for this product's own modal dialogs — installs the themed button painting
/// and focus rings on every child control once the dialog's handle is created, so dialogs
/// don't render as stock grey controls.
/// </summary>
public abstract class DorrarelDialog : Form
{
    protected override void OnHandleCreated(EventArgs e)
    {
        // The base call runs first so the window handle exists before the theme and focus rings
        // are installed on the child controls.
        base.OnHandleCreated(e);
        ButtonTheme.InstallRecursively(this);
        FocusRing.InstallRecursively(this);
    }
}
