/*
 * Builds the window and tray icon for the local print bridge. The constructor lays out status
 * labels, a license panel, a serial panel and the buttons. It then subscribes to events from the
 * installer manager and the HTTP server, and starts a three-second timer that polls for the USB
 * printer. Those event handlers post their updates to the UI thread with BeginInvoke, and skip
 * them when no window handle exists yet. A user close only hides the window to the tray. The
 * application ends through ExitApplication, which sets the flag that OnFormClosing checks before
 * letting a close go through.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;

namespace ObroVia
{
    /// <summary>
    /// Keeps the server, tray icon and timer as fields so ExitApplication can stop them. The
    /// controls kept as fields are the ones later rewritten by event handlers or the timer.
    /// </summary>
    internal sealed class MainForm : Form
    {
        private readonly LocalHttpPrintServer _server;
        private readonly NotifyIcon _trayIcon;
        private readonly System.Windows.Forms.Timer _statusTimer;
        private readonly Label _lblServiceStatus;
        private readonly Label _lblPrinterStatus;
        private readonly Label _lblLicenseStatus;
        private readonly TextBox _txtClientCode;
        private readonly Label _lblSerialDisplay;
        private readonly NumericUpDown _numSerialInput;
        private readonly Label _lblInstallStatus;
        private readonly Label _lblLastJob;
        private readonly CheckBox _chkAutoStart;
        private readonly Icon _appIcon;
        /// <summary>
        /// Set only by ExitApplication. While it is false, OnFormClosing turns a user close into
        /// hide-to-tray.
        /// </summary>
        private bool _allowExit;

        /// <summary>
        /// startHidden comes from the --background switch read in Program. installMessage is shown
        /// as given, after a folder emoji, in the install status label.
        /// </summary>
        public MainForm(LocalHttpPrintServer server, string installMessage, bool startHidden)
        {
            _server = server;
            _appIcon = CreateValnedexIcon();

            Text = "ObroVia — Agente Local USB ZPL & RFID";
            Size = new Size(540, 525);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(15, 23, 42);
            ForeColor = Color.FromArgb(248, 250, 252);
            Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);
            Icon = _appIcon;

            var header = new Panel
            {
                Dock = DockStyle.Top,
                Height = 68,
                BackColor = Color.FromArgb(30, 41, 59)
            };
            var lblTitle = new Label
            {
                Text = "🖨️ ObroVia v1.2",
                Font = new Font("Segoe UI", 14f, FontStyle.Bold),
                ForeColor = Color.White,
                Location = new Point(20, 12),
                AutoSize = true
            };
            var lblSubtitle = new Label
            {
                Text = "Puente directo Navegador Web ➔ Impresora USB (RPF413 RFID)",
                Font = new Font("Segoe UI", 9f, FontStyle.Regular),
                ForeColor = Color.FromArgb(148, 163, 184),
                Location = new Point(22, 40),
                AutoSize = true
            };

            header.Controls.Add(lblTitle);
            header.Controls.Add(lblSubtitle);
            Controls.Add(header);

            string activePortsStr = _server.ActivePorts.Count > 0
                ? string.Join(", ", _server.ActivePorts.ConvertAll(p => "127.0.0.1:" + p).ToArray())
                : "127.0.0.1:18080";

            _lblServiceStatus = new Label
            {
                Text = "🟢 Puente Web Activo en: " + activePortsStr,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                ForeColor = Color.FromArgb(74, 222, 128),
                Location = new Point(24, 80),
                Size = new Size(480, 22)
            };
            Controls.Add(_lblServiceStatus);

            _lblPrinterStatus = new Label
            {
                Text = "🔍 Buscando impresora RPF413 en USB...",
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                ForeColor = Color.FromArgb(56, 189, 248),
                Location = new Point(24, 106),
                Size = new Size(480, 22)
            };
            Controls.Add(_lblPrinterStatus);

            var licensePanel = new Panel
            {
                Location = new Point(24, 136),
                Size = new Size(476, 68),
                BackColor = Color.FromArgb(30, 41, 59),
                BorderStyle = BorderStyle.FixedSingle
            };
            var lblCodeLabel = new Label
            {
                Text = "🔑 Código de Cliente:",
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(147, 197, 253),
                Location = new Point(12, 11),
                Size = new Size(150, 22)
            };
            licensePanel.Controls.Add(lblCodeLabel);

            // Prefilled with the stored client code. CharacterCasing.Upper upper-cases what the
            // user types into the box.
            _txtClientCode = new TextBox
            {
                Text = InstallerManager.GetClientCode(),
                CharacterCasing = CharacterCasing.Upper,
                Location = new Point(165, 9),
                Size = new Size(192, 26),
                BackColor = Color.FromArgb(15, 23, 42),
                ForeColor = Color.White,
                Font = new Font("Consolas", 10.5f, FontStyle.Bold),
                BorderStyle = BorderStyle.FixedSingle
            };
            licensePanel.Controls.Add(_txtClientCode);

            var btnVerify = new Button
            {
                Text = "Vincular",
                BackColor = Color.FromArgb(16, 185, 129),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                Location = new Point(365, 8),
                Size = new Size(98, 27),
                Cursor = Cursors.Hand
            };
            btnVerify.FlatAppearance.BorderSize = 0;
            btnVerify.Click += (s, e) =>
            {
                string customMsg;
                // Verification runs synchronously inside the click handler, so the window stays
                // unresponsive until it returns. The label is then rebuilt from the code and
                // client name that InstallerManager holds afterwards, not from the text box.
                bool ok = InstallerManager.VerifyClientCodeOnline(_txtClientCode.Text, out customMsg);
                UpdateLicenseUi(InstallerManager.GetClientCode(), ok, InstallerManager.AuthorizedClientName, customMsg);
            };

            // This placeholder text is replaced by the UpdateLicenseUi call near the end of the
            // constructor, before the form is shown.
            _lblLicenseStatus = new Label
            {
                Text = "Verificando licencia...",
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(251, 191, 36),
                Location = new Point(12, 41),
                Size = new Size(450, 20)
            };
            licensePanel.Controls.Add(_lblLicenseStatus);
            licensePanel.Controls.Add(btnVerify);

            Controls.Add(licensePanel);

            var serialPanel = new Panel
            {
                Location = new Point(24, 212),
                Size = new Size(476, 52),
                BackColor = Color.FromArgb(30, 41, 59),
                BorderStyle = BorderStyle.FixedSingle
            };
            // "D6" pads the number to six digits, so 42 displays as #000042. Values above 999999
            // print in full.
            int currentSerial = InstallerManager.GetSerialCounter();
            _lblSerialDisplay = new Label
            {
                Text = "🔢 Próximo Serial en esta PC: #" + currentSerial.ToString("D6"),
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                ForeColor = Color.FromArgb(56, 189, 248),
                Location = new Point(12, 14),
                Size = new Size(245, 24)
            };
            serialPanel.Controls.Add(_lblSerialDisplay);

            // NumericUpDown throws when Value is set outside Minimum..Maximum. The stored counter
            // must therefore lie in 1..99999999 when the form is built.
            _numSerialInput = new NumericUpDown
            {
                Minimum = 1,
                Maximum = 99999999,
                Value = currentSerial,
                Location = new Point(262, 12),
                Size = new Size(95, 26),
                BackColor = Color.FromArgb(15, 23, 42),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold)
            };
            serialPanel.Controls.Add(_numSerialInput);

            var btnSaveSerial = new Button
            {
                Text = "Guardar N°",
                BackColor = Color.FromArgb(37, 99, 235),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                Location = new Point(365, 10),
                Size = new Size(98, 28),
                Cursor = Cursors.Hand
            };
            btnSaveSerial.FlatAppearance.BorderSize = 0;
            btnSaveSerial.Click += (s, e) =>
            {
                // The cast to int is exact because the range tops out at 99999999 and the control
                // shows no decimal places. Only the last-event label is written here.
                int val = (int)_numSerialInput.Value;
                InstallerManager.SaveSerialCounter(val);
                _lblLastJob.Text = "📋 Serial local fijado manualmente en #" + val.ToString("D6");
            };
            serialPanel.Controls.Add(btnSaveSerial);

            Controls.Add(serialPanel);

            // The subscription is to an InstallerManager event and is never removed. BeginInvoke
            // posts the update to the UI thread, and a notification that arrives before the handle
            // exists is dropped.
            InstallerManager.OnSerialCounterChanged += (newVal) =>
            {
                if (IsHandleCreated)
                {
                    BeginInvoke(new Action(() =>
                    {
                        _lblSerialDisplay.Text = "🔢 Próximo Serial en esta PC: #" + newVal.ToString("D6");
                        // This guard avoids the exception that NumericUpDown throws for
                        // out-of-range values. The display label above is updated either way, so a
                        // value of 0 still shows as #000000.
                        if (newVal >= _numSerialInput.Minimum && newVal <= _numSerialInput.Maximum)
                        {
                            _numSerialInput.Value = newVal;
                        }
                    }));
                }
            };

            // Writes the code back into the text box, then refreshes the status with no custom
            // message. An unauthorized state therefore shows the generic amber prompt rather than
            // a red error.
            InstallerManager.OnClientLicenseChanged += (code, auth, clientName) =>
            {
                if (IsHandleCreated)
                {
                    BeginInvoke(new Action(() =>
                    {
                        _txtClientCode.Text = code;
                        UpdateLicenseUi(code, auth, clientName, null);
                    }));
                }
            };

            _lblInstallStatus = new Label
            {
                Text = "📁 " + installMessage,
                Font = new Font("Segoe UI", 8.5f, FontStyle.Regular),
                ForeColor = Color.FromArgb(148, 163, 184),
                Location = new Point(24, 274),
                Size = new Size(476, 34)
            };
            Controls.Add(_lblInstallStatus);

            _lblLastJob = new Label
            {
                Text = "📋 Último evento: Listo para recibir etiquetas desde el navegador.",
                Font = new Font("Segoe UI", 9f, FontStyle.Regular),
                ForeColor = Color.FromArgb(203, 213, 225),
                Location = new Point(24, 314),
                Size = new Size(476, 24)
            };
            Controls.Add(_lblLastJob);

            _chkAutoStart = new CheckBox
            {
                Text = "Iniciar ObroVia automáticamente al encender Windows",
                Checked = InstallerManager.IsAutoStartEnabled(),
                ForeColor = Color.White,
                Location = new Point(26, 346),
                Size = new Size(465, 24)
            };
            // The handler is attached after the initializer set Checked, so building the form
            // writes no autostart setting. The handler runs only when the user toggles the box.
            _chkAutoStart.CheckedChanged += (s, e) =>
            {
                InstallerManager.SetAutoStart(_chkAutoStart.Checked, InstallerManager.InstalledExePath);
            };
            Controls.Add(_chkAutoStart);

            var btnKeepAlive = new Button
            {
                Text = "✅ Dejar Activo en Segundo Plano (Junto al Reloj)",
                BackColor = Color.FromArgb(22, 163, 74),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                Location = new Point(24, 380),
                Size = new Size(476, 38),
                Cursor = Cursors.Hand
            };
            btnKeepAlive.FlatAppearance.BorderSize = 0;
            // Hides the window to the tray with a balloon tip. The HTTP server keeps running
            // because nothing here stops it.
            btnKeepAlive.Click += (s, e) => HideToTray(true);
            Controls.Add(btnKeepAlive);

            var btnOpenWeb = new Button
            {
                Text = "🌐 Abrir Panel de Impresión",
                BackColor = Color.FromArgb(37, 99, 235),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                Location = new Point(24, 426),
                Size = new Size(232, 32),
                Cursor = Cursors.Hand
            };
            btnOpenWeb.FlatAppearance.BorderSize = 0;
            btnOpenWeb.Click += (s, e) => OpenPrinterWeb();
            Controls.Add(btnOpenWeb);

            var btnClose = new Button
            {
                Text = "❌ Cerrar Agente",
                BackColor = Color.FromArgb(51, 65, 85),
                ForeColor = Color.FromArgb(248, 113, 113),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9f, FontStyle.Regular),
                Location = new Point(268, 426),
                Size = new Size(232, 32),
                Cursor = Cursors.Hand
            };
            btnClose.FlatAppearance.BorderSize = 0;
            btnClose.Click += (s, e) => ExitApplication();
            Controls.Add(btnClose);

            // In ContextMenu, the caption "-" produces a separator line between the open items and
            // the exit item.
            var menu = new ContextMenu();
            menu.MenuItems.Add("Abrir Panel ObroVia", (s, e) => ShowFromTray());
            menu.MenuItems.Add("Abrir https://print.labelbridge.example/", (s, e) => OpenPrinterWeb());
            menu.MenuItems.Add("-");
            menu.MenuItems.Add("Salir de ObroVia", (s, e) => ExitApplication());

            // The tray icon becomes visible at construction, so it appears even when the window
            // starts hidden. It is the only way back to the window in that case.
            _trayIcon = new NotifyIcon
            {
                Icon = _appIcon,
                Text = "ObroVia — Activo",
                ContextMenu = menu,
                Visible = true
            };
            _trayIcon.DoubleClick += (s, e) => ShowFromTray();

            // Only the latest server message stays visible, prefixed with local time as HH:mm:ss,
            // for example "📋 14:05:09 — message".
            _server.OnLogMessage += (msg) =>
            {
                if (IsHandleCreated)
                {
                    BeginInvoke(new Action(() =>
                    {
                        _lblLastJob.Text = "📋 " + DateTime.Now.ToString("HH:mm:ss") + " — " + msg;
                    }));
                }
            };

            // Sets the license label from the stored state before the form is first shown.
            UpdateLicenseUi(InstallerManager.GetClientCode(), InstallerManager.IsClientAuthorized, InstallerManager.AuthorizedClientName, null);

            // A WinForms timer raises Tick on the UI thread, so RefreshUsbStatus can touch
            // controls directly. The device lookup therefore runs on the UI thread every 3000 ms.
            _statusTimer = new System.Windows.Forms.Timer
            {
                Interval = 3000
            };
            _statusTimer.Tick += (s, e) => RefreshUsbStatus();
            _statusTimer.Start();

            // Called once right away so the printer label is correct from the start, without
            // waiting for the first tick.
            RefreshUsbStatus();

            // Minimized plus no taskbar entry avoids a visible flash. Hide must wait for Shown,
            // because Application.Run shows the form after the constructor returns.
            if (startHidden)
            {
                WindowState = FormWindowState.Minimized;
                ShowInTaskbar = false;
                Shown += (s, e) => Hide();
            }
        }

        /// <summary>
        /// Chooses one of three states. Green needs authorized and a non-empty code, showing "name
        /// (code)", or just the code when the name is empty; for example code ABC with name Acme
        /// shows "Acme (ABC)". Otherwise a non-empty customMessage shows in red, and with no
        /// message an amber prompt asks for a code.
        /// </summary>
        private void UpdateLicenseUi(string code, bool authorized, string clientName, string customMessage)
        {
            if (authorized && !string.IsNullOrEmpty(code))
            {
                string display = string.IsNullOrEmpty(clientName) ? code : (clientName + " (" + code + ")");
                _lblLicenseStatus.Text = "🟢 Licencia Activa: " + display;
                _lblLicenseStatus.ForeColor = Color.FromArgb(74, 222, 128);
            }
            else 
            {
                if (!string.IsNullOrEmpty(customMessage))
                {
                    _lblLicenseStatus.Text = "🔴 " + customMessage;
                    _lblLicenseStatus.ForeColor = Color.FromArgb(248, 113, 113);
                }
                else
                {
                    _lblLicenseStatus.Text = "🟠 Sin Código de Cliente — Ingresá tu código arriba y tocá Vincular";
                    _lblLicenseStatus.ForeColor = Color.FromArgb(251, 191, 36);
                }
            }
        }

        /// <summary>
        /// Treats any non-empty device path as connected. The tray tooltip mirrors the label, so
        /// the printer state is visible while the window is hidden.
        /// </summary>
        private void RefreshUsbStatus()
        {
            string devPath = UsbPrinterBridge.FindRpf413DevicePath();
            if (!string.IsNullOrEmpty(devPath))
            {
                _lblPrinterStatus.Text = "🟢 Impresora RPF413 (UHF RFID): Conectada por USB y Lista";
                _lblPrinterStatus.ForeColor = Color.FromArgb(74, 222, 128);
                _trayIcon.Text = "ObroVia — RPF413 Conectada";
            }
            else
            {
                _lblPrinterStatus.Text = "🟠 Impresora RPF413: No detectada en USB (Verifica que esté encendida)";
                _lblPrinterStatus.ForeColor = Color.FromArgb(251, 191, 36);
                _trayIcon.Text = "ObroVia — Esperando RPF413";
            }
        }

        /// <summary>
        /// Hands the address to the shell, which opens it with the default handler. Any exception
        /// is swallowed, so a failed launch gives no feedback.
        /// </summary>
        private static void OpenPrinterWeb()
        {
            try
            {
                System.Diagnostics.Process.Start("https://print.labelbridge.example/");
            }
            catch { }
        }

        /// <summary>
        /// Hides the window and removes its taskbar entry. The balloon asks for a 3000 ms timeout,
        /// and the server keeps listening throughout.
        /// </summary>
        private void HideToTray(bool showBalloon)
        {
            Hide();
            ShowInTaskbar = false;
            if (showBalloon)
            {
                _trayIcon.ShowBalloonTip(3000, "ObroVia Activo", "El puente USB sigue corriendo junto al reloj. Ya podés imprimir directo desde cualquier navegador web.", ToolTipIcon.Info);
            }
        }

        /// <summary>
        /// Undoes both hiding paths. Show reverses Hide, Normal reverses the Minimized state used
        /// for a background start, and ShowInTaskbar restores the entry; Activate then brings the
        /// window to the front.
        /// </summary>
        private void ShowFromTray()
        {
            Show();
            WindowState = FormWindowState.Normal;
            ShowInTaskbar = true;
            Activate();
        }

        private void ExitApplication()
        {
            // Setting the flag first lets the close raised by Application.Exit pass OnFormClosing.
            // Stopping the timer prevents further polling, and hiding the tray icon removes it
            // immediately instead of leaving it in the notification area.
            _allowExit = true;
            _statusTimer.Stop();
            _trayIcon.Visible = false;
            _server.Stop();
            Application.Exit();
        }

        /// <summary>
        /// Cancels only a close with CloseReason.UserClosing while _allowExit is false, such as the
        /// title-bar button or Alt+F4, and turns it into hide-to-tray. Closes for other reasons,
        /// such as a Windows shutdown or Application.Exit, proceed normally.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!_allowExit && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                HideToTray(true);
                return;
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Decodes an embedded base64 image into a Bitmap and converts it to an icon through
        /// GetHicon. The icon handle stays valid after the bitmap and stream are disposed. Any
        /// decoding or GDI+ failure falls back to the stock application icon.
        /// </summary>
        private static Icon CreateValnedexIcon()
        {
            try
            {
                string base64Png = "iVBORw0KGgoAAAANSUhEUgAAACAAAAAgCAYAAABzenr0AAAAAXNSR0IArs4c6QAAAARnQU1BAACxjwv8YQUAAAAJcEhZcwAADsMAAA7DAcdvqGQAAAQNSURBVFhH7Vfbj19TFC6t+6VVKo1rXFqdIgRFUxHVtCqieNCISwWNqLoED148TJtKEUVcEnFpNKqS+gvEo4iISCQIicSlQqKYzoz5zZyzv/V9S9Z0nzrndH7D1MybL/nyO/s7a+81e5219l4zbdr/qAHAjZI+MrP1ZVmuNrPVkkbp7se17ScdKaUHJJUAXgPQS7LX3XslbXD3uWEj6aj2vElFX1/fzLYWcPdDzOwDkr+Y2WNmtsbM7jSzu+ssy3Ktmd2bebuk2wDc5O4Ht9ecEAYGBo4n6QEAu8zsiyCAL+s0s/j9CsAnZpbC3sxubq93QEgpLYldt/WxkFJaRPI3AKti3N/fP1vS/ZLOatt2haQVAK6K8Acr3d0PcvfpNc4IVu9TSleSLCOJKw3AphyN9yttXLj7kaPx3hvyd7uRZPAdSefGPABLzYxmdmttrVkkvyf5tZnd0nA0HgBcC2BZtcOIgqRjI1EruvtMScdk+2WRJ2Z2R7VGhD4737Fz587pDQd1SJpHcntkbkppsaTFRVH0FEWxUNKlwbIsL2rPqwDg6hziuypNUiTujwC2N63HQCRLDveHAF4G8EqdkuJ3Y/1b1+ZGlML52kobHBycQ/InANua1uOgKIp5be2fAGB5dn5fpQ0NDc0l+TPJrU3rCcDMHozvBuCGoKTgGXUbACuy8/WVJqknyo/k63XbCQPAZpKfmdm6oKR1kQ+19yuz84db81aRfL6uTToAXJedP1pp8c3d/dCm5RTA3c8ko8zt8UpLKV1mZn/GAdS0ngJIOiyldHk1TildIimqZ8tYFTJpGBkZOZvkc3H0Vpq7X8i9eCqPZ5jZPZIeykn8ppl95+4nNBabKIaHh08zsz8AbK12Ken8+A6V80C8k7RU0jVRIfmPeNvdj24sOBFIOt3M+gC8UNMWxmUD4Omm9dioXV5xlF8vaVHbZkxE3ZtZP8ktNe0ckiMkNzetR9/NBvCGpDg/9qOZvZer55v23P0Qp6KZDZB8pqV1SD7ZtP4bUYrV9R07z1rcrLOir4xOKu6N9rwGiqJYEGVV32Uuv0GSm2JcluV57n5FSqnOJVEhQUlRmmskbZN0asNBN0TDCeBVkhH2fbvMeRDaxhi7++EANkiKS6sbXzKzj/MFt7zhqBtSShdXTciePXtmhdbpdE7JjegTbft/gyjfttYVuY4fqRqKTqdzMsldERVJR0iaI+nEboyQ51b+wMuugqSTSH6es/YHAL8DiCZzH81sN4BfM3dX0YvDqL3ehBHdjKQLolOKfi+SLq7a3CX1xLO7L5A0vyiK+fEcnQ/JT+O5vV4g2rlgW58SRI8Q5weAZyuSHADwbf04nzLEDSlpZfQNAOJoXknyLZIv/uf/kiYTfwHgIfyipOKABgAAAABJRU5ErkJggg==";
                
                byte[] imageBytes = Convert.FromBase64String(base64Png);
                using (MemoryStream ms = new MemoryStream(imageBytes))
                {
                    using (Bitmap bmp = new Bitmap(ms))
                    {
                        return Icon.FromHandle(bmp.GetHicon());
                    }
                }
            }
            catch
            {
                return SystemIcons.Application;
            }
        }
    }
}
