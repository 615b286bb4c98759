/*
 * Collects the web port and password for one or several selected OS miners in a modal dialog. The
 * constructor seeds the port from the current settings, falling back to 9999, and always starts
 * with an empty password. The Connect button validates both fields before closing with OK, and the
 * caller then reads Password and Port.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO.Compression;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Bravato.Ui;

namespace Bravato.Controller
{
    public sealed class OsConnectionDialog : LightForm
    {
        private readonly TextBox password = new LightTextBox { UseSystemPasswordChar = true };
        private readonly TextBox port = new LightTextBox();
        public string Password { get { return password.Text; } }
        /// <summary>
        /// int.Parse throws on text that is not a number, so read this only after the dialog
        /// returned OK, since Connect has already checked that the port parses.
        /// </summary>
        public int Port { get { return int.Parse(port.Text); } }
        public OsConnectionDialog(Worker[] workers, Dictionary<string, object> current)
        {
            Text = "连接 OS 网页";
            Font = new Font("微软雅黑", 12, FontStyle.Regular, GraphicsUnit.Pixel);
            // The control bounds below are fixed pixel values, and turning off autoscaling keeps
            // them matching the 12-pixel font.
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(430, 214);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;

            Controls.Add(new Label { Text = workers.Length == 1 ? workers[0].Name + "  /  " + OsWeb.Host(workers[0]) : "为选中的 " + workers.Length + " 台 OS 矿机设置相同网页端口和密码", Bounds = new Rectangle(16, 16, 398, 22), AutoEllipsis = true });
            Controls.Add(new Label { Text = "网页端口", Bounds = new Rectangle(16, 51, 82, 22) });
            port.SetBounds(100, 47, 306, 25); port.Text = J.I(current, "port", 9999).ToString(); Controls.Add(port);
            Controls.Add(new Label { Text = "网页密码", Bounds = new Rectangle(16, 89, 82, 22) });
            password.SetBounds(100, 85, 306, 25); Controls.Add(password);
            Controls.Add(new Label { Text = "填写矿机本地网页密码（新安装默认为 admin）。\n用于 OS 明细和飞行表操作，密码加密保存在本机。", Bounds = new Rectangle(16, 121, 398, 38), ForeColor = Color.DimGray });

            LightButton cancel = new LightButton { Text = "取消", Bounds = new Rectangle(245, 174, 76, 26), DialogResult = DialogResult.Cancel };
            LightButton connect = new LightButton { Text = "连接", Bounds = new Rectangle(330, 174, 76, 26) };
            // A port outside 1–65535, non-numeric text or an empty password shows a message and
            // keeps the dialog open. For example, "70000" parses but fails the range check.
            // Setting DialogResult to OK closes the modal dialog.
            connect.Click += delegate { int p; if (!int.TryParse(port.Text, out p) || p < 1 || p > 65535 || password.Text == "") { LightMessageBox.Show(this, "请填写有效端口和网页密码。", Text, MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1); return; } DialogResult = DialogResult.OK; };
            Controls.Add(cancel); Controls.Add(connect);
            // Enter runs Connect's validation. Escape closes with Cancel and skips validation.
            AcceptButton = connect; CancelButton = cancel;
        }
    }
}
