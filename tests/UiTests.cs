using System.Reflection;
using System.Windows.Forms;

namespace MoistureLinkNeo.Tests
{
    /// <summary>Mouse input as the window system delivers it: button down, button up, to the control's WndProc.</summary>
    public static class UserInput
    {
        static readonly MethodInfo WndProc = typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>Left click in the middle of c; call on c's UI thread.</summary>
        public static void Click(Control c)
        {
            var lp = (IntPtr)(((c.Height / 2) << 16) | (c.Width / 2));
            WndProc.Invoke(c, new object[] { Message.Create(c.Handle, 0x0201, (IntPtr)1, lp) });   // WM_LBUTTONDOWN
            WndProc.Invoke(c, new object[] { Message.Create(c.Handle, 0x0202, IntPtr.Zero, lp) }); // WM_LBUTTONUP
        }

        /// <summary>A private field of a form or control.</summary>
        public static T Get<T>(object o, string name)
            => (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);
    }

    public class UiTests
    {
        [Fact]
        public void HeaderFullscreenButton_ClicksWhenEnabled_NotWhenDisabled()
        {
            using var h = AppHost.Start();
            var btn = h.Field<RoundedButton>("_btnFull");
            string before = h.Ui(() => btn.Text);

            h.Ui(() => UserInput.Click(btn));
            Assert.True(AppHost.WaitFor(() => h.Field<bool>("_fullscreen"), 3000));
            Assert.NotEqual(before, h.Ui(() => btn.Text));

            string full = h.Ui(() => btn.Text);
            h.Ui(() => btn.Enabled = false);
            Thread.Sleep(SystemInformation.DoubleClickTime + 100);
            h.Ui(() => UserInput.Click(btn));
            Thread.Sleep(300);
            Assert.True(h.Field<bool>("_fullscreen"));
            Assert.Equal(full, h.Ui(() => btn.Text));
        }
    }
}
