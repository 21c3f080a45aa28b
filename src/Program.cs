using System;
using System.Windows.Forms;

namespace windows_webview
{
    internal static class Program
    {
        /// <summary>
        /// アプリケーションのメイン エントリ ポイント
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // デモ版ライセンスの確認（失敗時は終了）
            if (!DemoLicenseManager.Validate(out DateTime expirationDate, out string message))
            {
                MessageBox.Show(message, "デモ版", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            new Util().MyLog("Program.Main(): license ok, expires " + expirationDate.ToString("yyyy/MM/dd HH:mm"));
            Application.Run(new MainForm());
        }

        /// <summary>
        /// アプリケーションを再起動する
        /// </summary>
        public static void RestartApplication()
        {
            Application.Restart();
        }
    }
}
