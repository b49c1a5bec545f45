/*
 * Tests of the setup window and its parts. Each test gets its own class instance, whose
 * constructor and Dispose both call HelperTests.CleanRegistry, so no layout registration is left
 * before or after a test. Window tests build the form through Shown, then read its private
 * controls by field name through Field. Later tests check LocalKeyboardState, KeyboardDiagram,
 * PreviewPolicy and OperationProgress directly, without a window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

/// <summary>
/// Builds the setup window under Xvfb; the layout registration is cleaned up around each test.
/// </summary>
public sealed class WindowTests : IDisposable
{
    public WindowTests() { HelperTests.CleanRegistry(); }
    public void Dispose() { HelperTests.CleanRegistry(); }

    private static T Field<T>(object owner, string name)
    {
        // The field is looked up by its exact private name, so if a field is renamed, GetField
        // returns null and this line throws. If the stored value is not a T, the cast throws
        // instead.
        return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
    }

    /// <summary>
    /// Like Main, a preview is set up before the window is shown.
    /// </summary>
    private static SetupWindow Shown(bool preview = false)
    {
        SetupWindow window = new SetupWindow();
        if (preview) window.ShowProgressPreview();
        window.Show();
        // Pumps the pending window messages once, so the shown form has handled them before the
        // caller asserts.
        Application.DoEvents();
        return window;
    }

    [Fact]
    public void NotInstalledWindowOffersInstallAndShowsGate()
    {
        using (SetupWindow window = Shown())
        {
            Assert.Equal("O‘rnatish", Field<Button>(window, "install").Text);
            Assert.True(Field<Button>(window, "install").Enabled);
            Assert.False(Field<Button>(window, "remove").Enabled);
            Assert.False(Field<TextBox>(window, "typing").Visible);
            Assert.True(Field<PreviewGate>(window, "gate").Visible);
            // Ties the gate's accessible name to PreviewPolicy.Message, so changing that text does
            // not break this test.
            Assert.Equal(PreviewPolicy.Message(PreviewState.NotInstalled), Field<PreviewGate>(window, "gate").AccessibleName);
        }
    }

    [Fact]
    public void OwnedRegistrationUnderOtherNameOffersUpdateAndRemove()
    {
        // The registration names SetupProgram.Dll as its layout file but has a different Layout
        // Text, and the window still treats it as its own registration. This setup writes under
        // HKEY_LOCAL_MACHINE, so the test needs write access there.
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SetupProgram.LayoutKey))
        {
            key.SetValue("Layout File", SetupProgram.Dll); key.SetValue("Layout Id", "0E31"); key.SetValue("Layout Text", "Eski nom");
        }
        using (SetupWindow window = Shown())
        {
            Assert.Equal("Yangilash", Field<Button>(window, "install").Text);
            Assert.True(Field<Button>(window, "remove").Enabled);
        }
    }

    [Fact]
    public void PreviewProgressShowsSampleAt68WithButtonsDisabled()
    {
        using (SetupWindow window = Shown(preview: true))
        {
            Assert.True(Field<OperationProgress>(window, "progress").Visible);
            Assert.Equal("68%", Field<Label>(window, "progressAmount").Text);
            Assert.False(Field<Button>(window, "install").Enabled);
            Assert.False(Field<Button>(window, "remove").Enabled);
        }
    }

    [Fact]
    public void HelpButtonOpensHelpDialog()
    {
        using (SetupWindow window = Shown())
        using (Timer closer = new Timer { Interval = 200 })
        {
            bool opened = false;
            // A WinForms timer ticks on the UI thread, so it only fires while a message loop runs
            // inside PerformClick. The assertion therefore passes only if the help dialog pumps
            // messages, such as a modal dialog does, for at least 200 ms; the handler then closes
            // the dialog so the click can return.
            closer.Tick += (s, e) =>
            {
                foreach (Form form in Application.OpenForms.OfType<HelpWindow>().ToList()) { opened = true; form.Close(); }
            };
            closer.Start();
            // Single throws unless exactly one direct child ModernButton has HelpGlyph set.
            window.Controls.OfType<ModernButton>().Single(b => b.HelpGlyph).PerformClick();
            Assert.True(opened);
        }
    }

    [Fact]
    public void KeyPressedInWindowReachesDiagram()
    {
        using (SetupWindow window = Shown())
        {
            HashSet<Keys> pressed = Field<HashSet<Keys>>(Field<KeyboardDiagram>(window, "keyboard"), "pressed");
            // The protected OnKeyDown and OnKeyUp are invoked through reflection, so no real input
            // is needed. The window must pass these events on to the diagram's pressed set.
            Action<string> send = name => typeof(Control).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(window, new object[] { new KeyEventArgs(Keys.A) });
            send("OnKeyDown");
            Assert.Contains(Keys.A, pressed);
            send("OnKeyUp");
            Assert.Empty(pressed);
        }
    }

    [Fact]
    public void KeyStateTracksCapsAndSides()
    {
        LocalKeyboardState state = new LocalKeyboardState();
        // A second key-down without a release does not toggle Caps again. Trace: down, down gives
        // on and held; up gives on and not held; down, up turns it off.
        state.Apply(Keys.CapsLock, true); state.Apply(Keys.CapsLock, true);
        Assert.True(state.CapsOn && state.CapsHeld);
        state.Apply(Keys.CapsLock, false);
        Assert.True(state.CapsOn && !state.CapsHeld);
        state.Apply(Keys.CapsLock, true); state.Apply(Keys.CapsLock, false);
        Assert.False(state.CapsOn);
        // Each side-specific key sets its own ModifierSides flag; RMenu maps to RightAlt.
        state.Apply(Keys.LShiftKey, true); state.Apply(Keys.RShiftKey, true); state.Apply(Keys.RMenu, true);
        Assert.Equal(ModifierSides.LeftShift | ModifierSides.RightShift | ModifierSides.RightAlt, state.Sides);
        state.ClearHeld();
        Assert.Equal(ModifierSides.None, state.Sides);
        state.Activate(true);
        Assert.True(state.CapsOn && !state.CapsHeld);

        using (KeyboardDiagram diagram = new KeyboardDiagram())
        {
            HashSet<Keys> pressed = Field<HashSet<Keys>>(diagram, "pressed");
            // The generic ShiftKey is stored as LShiftKey. The expected array is in enum order, so
            // Q comes before LShiftKey.
            diagram.Press(Keys.ShiftKey, true); diagram.Press(Keys.Q, true);
            Assert.Equal(new[] { Keys.Q, Keys.LShiftKey }, pressed.OrderBy(k => k).ToArray());
            diagram.ClearPressed();
            Assert.Empty(pressed);
        }
    }

    [Fact]
    public void ResolveGivesEachState()
    {
        // unchecked is needed because this hex value is larger than int.MaxValue.
        IntPtr own = new IntPtr(unchecked((int)0xFE310443)), english = new IntPtr(0x04090409);
        // A false first argument gives NotInstalled even with the own handle. A true third
        // argument gives Blocked. The other handle gives SwitchLayout.
        Assert.Equal(PreviewState.Ready, PreviewPolicy.Resolve(true, own, false));
        Assert.Equal(PreviewState.Blocked, PreviewPolicy.Resolve(true, own, true));
        Assert.Equal(PreviewState.NotInstalled, PreviewPolicy.Resolve(false, own, false));
        Assert.Equal(PreviewState.SwitchLayout, PreviewPolicy.Resolve(true, english, false));
    }

    [Fact]
    public void ProgressHeaderFollowsReportAndOutcome()
    {
        using (OperationProgress progress = new OperationProgress())
        {
            string header = null, amount = null;
            progress.HeaderChanged += (m, a) => { header = m; amount = a; };
            progress.Begin("Klaviatura o‘rnatilmoqda", "Kutilmoqda");
            progress.Report(68, "Bosqich");
            Assert.Equal("Klaviatura o‘rnatilmoqda", header); Assert.Equal("68%", amount);
            // With a true first argument, the header becomes Tayyor, the amount 100%, and the
            // colour Teal. With a true second argument the header is the cancel text. With both
            // false, the title from Begin gets " bajarilmadi" appended, the amount is emptied, and
            // the accent is not Teal.
            progress.Complete(true, false, "Tayyor bo‘ldi");
            Assert.Equal("Tayyor", header); Assert.Equal("100%", amount);
            Assert.Equal(SetupWindow.Teal, progress.HeaderColor);
            progress.Complete(false, true, "Bekor");
            Assert.Equal("Bekor qilindi", header);
            progress.Begin("Amal", "…");
            progress.Complete(false, false, "Xato");
            Assert.Equal("Amal bajarilmadi", header); Assert.Equal("", amount);
            Assert.NotEqual(SetupWindow.Teal, progress.AccentColor);
        }
    }
}
