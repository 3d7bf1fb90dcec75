using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// The tests share the registry, InstallerManager's events and USBPRINT_DIR.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObroVia.Tests
{
    /// <summary>
    /// The agent's jobs, through the window and the bridge as Program.Main joins them. The USB
    /// stand-in's printers are the files in a folder of each test's own.
    /// </summary>
    public sealed class JobTests : IDisposable
    {
        /// <summary>
        /// A fresh folder per test keeps device files from one test out of the next.
        /// </summary>
        private readonly string _devices = Path.Combine(Path.GetTempPath(), "obrovia-" + Guid.NewGuid().ToString("N"));
        private LocalHttpPrintServer _server;
        private MainForm _form;
        private int _port;

        public JobTests()
        {
            Directory.CreateDirectory(_devices);
            Environment.SetEnvironmentVariable("USBPRINT_DIR", _devices);
        }

        public void Dispose()
        {
            _form?.Dispose();
            _server?.Stop();
            Environment.SetEnvironmentVariable("USBPRINT_DIR", null);
            Directory.Delete(_devices, true);
        }

        [Fact]
        public void Main_with_background_starts_hidden_installs_the_agent_answers_the_browser_and_closes_from_its_button()
        {
            // LocalApplicationData under Mono.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _devices);
            try
            {
                // As autostart launches it: hidden, with the bridge running.
                var agent = new Thread(() => typeof(MainForm).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "--BACKGROUND" } }));
                // WinForms needs an STA thread, and the apartment can only be set before Start.
                agent.SetApartmentState(ApartmentState.STA);
                agent.Start();
                MainForm form = null;
                // The form is created on the agent thread, so every later read or click goes
                // through form.Invoke. The 15-second wait covers Main starting the bridge and
                // building the window.
                Assert.True(SpinWait.SpinUntil(() => (form = Application.OpenForms.OfType<MainForm>().FirstOrDefault()) != null, 15000));
                // Main binds the fixed port 18080 rather than a free one.
                Assert.Contains("\"nextSerial\"", Send("GET", "http://127.0.0.1:18080/status", null, HttpStatusCode.OK));
                Assert.False((bool)form.Invoke(new Func<bool>(() => form.Visible)));

                form.Invoke(new Action(() => Field<NotifyIcon>(form, "_trayIcon").ContextMenu.MenuItems[0].PerformClick()));
                Assert.True((bool)form.Invoke(new Func<bool>(() => form.Visible && form.WindowState == FormWindowState.Normal)));
                // Under Mono, LocalApplicationData resolves into XDG_DATA_HOME, so the install
                // lands inside this test's folder.
                string installed = Path.Combine(_devices, "ObroVia", "ObroVia.exe");
                Assert.True(File.Exists(installed));
                Assert.Equal("\"" + installed + "\" --background", RunValue());
                Assert.Equal("📁 Agente instalado en: " + installed, form.Invoke(new Func<string>(() => Field<Label>(form, "_lblInstallStatus").Text)));

                form.Invoke(new Action(() => Find<Button>(form, "Cerrar Agente").PerformClick()));
                Assert.True(agent.Join(10000));
                // Once the agent has closed, nothing listens on 18080. The connection fails with
                // no response, and Send rethrows that WebException.
                Assert.Throws<WebException>(() => Send("GET", "http://127.0.0.1:18080/status", null, HttpStatusCode.OK));
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            }
        }

        [Fact]
        public void EnsureInstalled_says_why_when_the_copy_fails()
        {
            // A file where the install folder should go.
            File.WriteAllText(Path.Combine(_devices, "ObroVia"), "");
            // The file named "ObroVia" blocks creating the install folder, so the copy has to
            // fail.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _devices);
            try
            {
                string message;
                InstallerManager.EnsureInstalled(out message);
                // The message names the target path, then the reason after ": ".
                Assert.StartsWith("No se pudo instalar en " + InstallerManager.InstalledExePath + ": ", message);
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            }
        }

        [Fact]
        public void Print_gives_each_label_with_serial_the_next_one_and_the_window_follows()
        {
            string printer = Path.Combine(_devices, "rpf413");
            File.WriteAllText(printer, "");
            InstallerManager.SaveSerialCounter(41);
            StartAgent();

            Send("POST", Url("/print"), "^XA^FD{SERIAL}^FS^XZ\n^XA^FDfijo^FS^XZ\n^XA^FD{SERIAL}^FS^FD{SERIAL}^FS^XZ", HttpStatusCode.OK);

            // One serial per label, not per placeholder. Counter 41 gives 000041 to the first
            // label; the fixed label takes none; both placeholders of the third share 000042. That
            // leaves the counter at 43.
            Assert.Equal("^XA^FD000041^FS^XZ\n^XA^FDfijo^FS^XZ\n^XA^FD000042^FS^FD000042^FS^XZ", File.ReadAllText(printer));
            Assert.Equal(43, InstallerManager.GetSerialCounter());
            // The count includes the label without a serial (3), while the range covers only the
            // serials used (41 to 42).
            Assert.True(PumpUntil(() => Field<Label>(_form, "_lblSerialDisplay").Text.EndsWith("#000043")
                && Field<Label>(_form, "_lblLastJob").Text.EndsWith("Etiquetas impresas: 3 (seriales #000041 a #000042)")));
        }

        [Fact]
        public void Print_refuses_without_printer_or_zpl_and_a_failed_send_uses_no_serial()
        {
            InstallerManager.SaveSerialCounter(7);
            StartAgent();

            // No device file exists yet, so this is 503 and no serial is spent.
            Send("POST", Url("/print"), "^XA^FD{SERIAL}^XZ", HttpStatusCode.ServiceUnavailable);
            File.WriteAllText(Path.Combine(_devices, "rpf413"), "");
            // The device is present now, so the empty body alone makes this 400.
            Send("POST", Url("/print"), "", HttpStatusCode.BadRequest);
            // A folder sorts first and is present, but can't be opened for writing.
            Directory.CreateDirectory(Path.Combine(_devices, "0-folder"));
            // Directory entries sort before "rpf413", so the send picks the folder, fails and
            // answers 500. The counter must stay at 7 and rpf413 must stay empty.
            Send("POST", Url("/print"), "^XA^FD{SERIAL}^XZ", HttpStatusCode.InternalServerError);

            Assert.Equal(7, InstallerManager.GetSerialCounter());
            Assert.Equal("", File.ReadAllText(Path.Combine(_devices, "rpf413")));
            Assert.True(PumpUntil(() => Field<Label>(_form, "_lblLastJob").Text.Contains("Error al imprimir")));
        }

        [Fact]
        public void Status_tells_the_browser_whether_the_printer_is_there_and_the_next_serial()
        {
            InstallerManager.SaveSerialCounter(12);
            StartServer();

            Assert.Equal("{\"printer\":false,\"nextSerial\":12}", Send("GET", Url("/status"), null, HttpStatusCode.OK));
            File.WriteAllText(Path.Combine(_devices, "rpf413"), "");
            Assert.Equal("{\"printer\":true,\"nextSerial\":12}", Send("GET", Url("/status"), null, HttpStatusCode.OK));
            // OPTIONS is the browser's preflight and gets 204; GET on /print is not served.
            Send("OPTIONS", Url("/print"), null, HttpStatusCode.NoContent);
            Send("GET", Url("/print"), null, HttpStatusCode.NotFound);
        }

        [Fact]
        public void Start_leaves_out_a_taken_port_and_the_window_names_the_bound_one()
        {
            // Port 0 lets the OS choose. Keeping the listener open holds that port, so Start must
            // skip it and bind only the second one.
            var taken = new TcpListener(IPAddress.Loopback, 0);
            taken.Start();
            try
            {
                _port = FreePort();
                _server = new LocalHttpPrintServer();
                _server.Start(new[] { ((IPEndPoint)taken.LocalEndpoint).Port, _port });
                Assert.Equal(new[] { _port }, _server.ActivePorts);
                _form = new MainForm(_server, "", false);
                Assert.Equal("🟢 Puente Web Activo en: 127.0.0.1:" + _port, Field<Label>(_form, "_lblServiceStatus").Text);
            }
            finally
            {
                taken.Stop();
            }
        }

        [Fact]
        public void Printer_label_and_tray_text_follow_the_usb_device()
        {
            StartAgent();
            Assert.Contains("No detectada en USB", Field<Label>(_form, "_lblPrinterStatus").Text);

            File.WriteAllText(Path.Combine(_devices, "rpf413"), "");
            Assert.True(PumpUntil(() => Field<Label>(_form, "_lblPrinterStatus").Text.Contains("Conectada por USB")));
            Assert.Equal("ObroVia — RPF413 Conectada", Field<NotifyIcon>(_form, "_trayIcon").Text);
        }

        [Fact]
        public void Vincular_asks_for_a_code_offline_and_shows_why_the_server_refused()
        {
            int asked = 0;
            int licensePort = FreePort();
            var license = new HttpListener();
            license.Prefixes.Add("http://127.0.0.1:" + licensePort + "/");
            license.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext context = license.GetContext();
                        asked++;
                        // The body echoes the code it received, so the status line shows exactly
                        // what was sent.
                        byte[] body = Encoding.UTF8.GetBytes("Código " + context.Request.QueryString["code"] + " vencido");
                        context.Response.StatusCode = 403;
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
            Environment.SetEnvironmentVariable("OBROVIA_LICENSE_URL", "http://127.0.0.1:" + licensePort + "/api/license");
            try
            {
                StartAgent();
                TextBox code = Field<TextBox>(_form, "_txtClientCode");
                Button verify = Find<Button>(_form, "Vincular");
                Label status = Field<Label>(_form, "_lblLicenseStatus");

                code.Text = "  ";
                verify.PerformClick();
                Assert.Equal("🔴 Ingresá tu código de cliente para vincular esta PC.", status.Text);
                // A blank code is refused locally and never reaches the server.
                Assert.Equal(0, asked);

                code.Text = " AB 12 ";
                verify.PerformClick();
                // Outer spaces are trimmed and inner ones kept; the server's refusal text is shown
                // as given.
                Assert.Equal("🔴 Código AB 12 vencido", status.Text);
                // The code is stored even though the server refused it.
                Assert.Equal("AB 12", InstallerManager.GetClientCode());
                Assert.False(InstallerManager.IsClientAuthorized);

                // With the listener closed the request cannot connect. So `asked` stays at 1 and
                // the message names the connection failure.
                license.Close();
                string message;
                Assert.False(InstallerManager.VerifyClientCodeOnline("AB12", out message));
                Assert.StartsWith("No se pudo contactar al servidor de licencias: ", message);
                Assert.Equal(1, asked);
            }
            finally
            {
                Environment.SetEnvironmentVariable("OBROVIA_LICENSE_URL", null);
                license.Close();
            }
        }

        [Fact]
        public void Guardar_stores_the_spinner_value_and_the_serial_label_follows()
        {
            StartAgent();
            Field<NumericUpDown>(_form, "_numSerialInput").Value = 1234;
            Find<Button>(_form, "Guardar").PerformClick();

            Assert.Equal(1234, InstallerManager.GetSerialCounter());
            Assert.Equal("📋 Serial local fijado manualmente en #001234", Field<Label>(_form, "_lblLastJob").Text);
            Assert.True(PumpUntil(() => Field<Label>(_form, "_lblSerialDisplay").Text == "🔢 Próximo Serial en esta PC: #001234"));
        }

        [Fact]
        public void Autostart_box_writes_and_clears_the_run_value()
        {
            // The Run value lives in the shared registry, so it is cleared first so the box starts
            // unchecked.
            InstallerManager.SetAutoStart(false, "");
            StartAgent();
            CheckBox box = Field<CheckBox>(_form, "_chkAutoStart");
            Assert.False(box.Checked);

            box.Checked = true;
            Assert.Equal("\"" + InstallerManager.InstalledExePath + "\" --background", RunValue());
            box.Checked = false;
            // Unchecking deletes the value rather than leaving it empty.
            Assert.Null(RunValue());
        }

        [Fact]
        public void Window_hides_to_the_tray_and_the_tray_menu_brings_it_back()
        {
            StartAgent();
            Find<Button>(_form, "Dejar Activo en Segundo Plano").PerformClick();
            Assert.False(_form.Visible);
            // The bridge keeps answering while the window is hidden.
            Send("GET", Url("/status"), null, HttpStatusCode.OK);

            MenuItem open = Field<NotifyIcon>(_form, "_trayIcon").ContextMenu.MenuItems[0];
            Assert.Equal("Abrir Panel ObroVia", open.Text);
            open.PerformClick();
            Assert.True(_form.Visible);

            // Closing hides the window instead of disposing it.
            _form.Close();
            Assert.False(_form.Visible);
            Assert.False(_form.IsDisposed);
        }

        private void StartServer()
        {
            _port = FreePort();
            _server = new LocalHttpPrintServer();
            _server.Start(new[] { _port });
        }

        private void StartAgent()
        {
            StartServer();
            _form = new MainForm(_server, "", false);
            _form.Show();
            // Runs pending window messages so handlers queued by Show have run before the test
            // reads the controls.
            Application.DoEvents();
        }

        private string Url(string path)
        {
            return "http://127.0.0.1:" + _port + path;
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Sends a request, checks its status and that the answer is open to the web panel's origin.
        /// </summary>
        private static string Send(string method, string url, string body, HttpStatusCode expected)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            if (body != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                request.ContentLength = bytes.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                response = (HttpWebResponse)ex.Response;
            }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                Assert.Equal(expected, response.StatusCode);
                // Every answer, errors and OPTIONS included, must allow any origin.
                Assert.Equal("*", response.Headers["Access-Control-Allow-Origin"]);
                return reader.ReadToEnd();
            }
        }

        private static object RunValue()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            {
                return key?.GetValue("ObroVia");
            }
        }

        private static T Field<T>(MainForm form, string name)
        {
            // Fields are looked up by name. A renamed field makes GetField return null and the
            // test fail with NullReferenceException.
            return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private static T Find<T>(Control root, string text) where T : Control
        {
            foreach (Control child in root.Controls)
            {
                // Depth-first and by substring, so the first control whose text contains the given
                // text wins.
                T found = child is T && child.Text.Contains(text) ? (T)child : Find<T>(child, text);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Runs the window's queue, as Application.Run would, until the condition holds.
        /// </summary>
        private static bool PumpUntil(Func<bool> condition)
        {
            // Six seconds covers updates posted to the window's queue. The 20 ms sleep keeps the
            // loop from spinning.
            DateTime end = DateTime.Now.AddSeconds(6);
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    return false;
                }
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }
    }
}
