/*
 * The settings form and its font: Vazirmatn through the GDI stand-in, enrollment against the ITM
 * stand-in, and run-now.
 */
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace CyriRo.Tests
{
    public class FormTests
    {
        // The form's awaits resume on the UI context; with no message loop here, they resume on
        // the test's own context instead.
        public FormTests() { System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = false; }

        [Fact]
        public void Font_is_vazirmatn()
        {
            using (var f = AppFont.Get(10f))
                Assert.Equal("Vazirmatn", f.FontFamily.Name);
            using (new TempData())
            using (var form = new ProbeForm())
                Assert.Equal("Vazirmatn", form.Font.FontFamily.Name);
        }

        [Fact]
        public async Task Enrollment_writes_an_enrolled_config()
        {
            using (var data = new TempData())
            using (var itm = new StandIn("itm_server.py", "--code C7 --checks " + data.File("list.json", "[]")))
            using (var form = new ProbeForm())
            {
                form.ServerBox.Text = itm.Url;
                await form.EnrollAsync();
                Assert.Equal("آدرس سرور ITM و کد یک‌بارمصرف را وارد کنید", form.EnrollMessage.Text);
                Assert.False(File.Exists(Store.ConfigPath));

                form.CodeBox.Text = "C7";
                await form.EnrollAsync();
                var cfg = Store.Read<ProbeConfig>(Store.ConfigPath);
                Assert.True(cfg.Enrolled);
                Assert.Equal(itm.Url, cfg.Server);
                Assert.Single(itm.Errors, l => l.Contains("/api/probe/enroll"));
            }
        }

        [Fact]
        public void Run_now_creates_the_file()
        {
            using (new TempData())
            using (var form = new ProbeForm())
            {
                form.RunNow();
                Assert.True(File.Exists(Store.RunNowPath));
            }
        }
    }
}
