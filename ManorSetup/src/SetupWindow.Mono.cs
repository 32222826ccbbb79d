using System.Runtime.CompilerServices;

namespace Manor.Setup;

/// <summary>
/// What the window needs under Mono's WinForms, which lacks Control.DeviceDpi and lays out two
/// things otherwise than Windows does. On .NET Framework nothing here changes the window.
/// </summary>
internal sealed partial class SetupWindow
{
    private static readonly bool OnMono = Type.GetType("Mono.Runtime") != null;
    private static int? screenDpi;

    /// <summary>Hides Control.DeviceDpi (4.7+), which Mono lacks: there, the screen's DPI, read without making the handle early.</summary>
    private new int DeviceDpi => OnMono ? screenDpi ??= ScreenDpi() : FrameworkDpi(this);

    private static int ScreenDpi()
    {
        try { using var g = Graphics.FromHwnd(IntPtr.Zero); return (int)Math.Round(g.DpiX); }
        catch (Exception) { return 96; }
    }

    // A method of its own, so that Mono never compiles a reference to the member it lacks.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int FrameworkDpi(Control c) => c.DeviceDpi;

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        if (!OnMono) return;
        // Mono wraps a multiline TextBox at the width it had when its text was set (the plan showed a
        // word a line): the text is set again once the handle exists, and after each change.
        bool rewrapping = false;
        void Rewrap()
        {
            if (rewrapping || !plan.IsHandleCreated) return;
            rewrapping = true;
            try { var t = plan.Text; plan.Text = ""; plan.Text = t; }
            finally { rewrapping = false; }
        }
        plan.TextChanged += (_, _) => { if (!rewrapping && IsHandleCreated) BeginInvoke((Action)Rewrap); };
        plan.HandleCreated += (_, _) => BeginInvoke((Action)Rewrap);
        // Mono wraps the auto-sized subheading but keeps one line's height: a width to wrap to, and two
        // lines' height from the start. With compatible text rendering off (Run), Mono's label measures a
        // line at the font's height, yet the second line's descenders reach a row past two of them: two
        // lines of Font.Height, and below them the 3 pixels Mono's label keeps under a line where it
        // measures with GDI+ (compatible rendering). A head that changed height inside Show would fire
        // body.SizeChanged there, and the Show it enters again leaves the reused checkboxes in a panel
        // that is no longer shown.
        subheading.MaximumSize = new Size(ClientSize.Width - Px(48) - 4, 0);
        subheading.MinimumSize = new Size(0, 2 * subheading.Font.Height + 3);
    }
}
