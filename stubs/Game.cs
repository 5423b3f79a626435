// Stand-in for the game Tidara (Game/Embertide.exe), which can't be had here. StartGame starts it
// with Game/ as its working folder; it opens a window titled "Tidara" that says it is the stand-in
// and shows the version.txt of the install it was started from, one folder up.
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

static class Game
{
    [STAThread]
    static void Main()
    {
        string Version = File.ReadAllText(Path.Combine("..", "version.txt")).Trim();
        Form Win = new Form { Text = "Tidara", ClientSize = new Size(420, 120), StartPosition = FormStartPosition.CenterScreen };
        Win.Controls.Add(new Label
        {
            Text = "Zastępcza gra (stand-in), nie prawdziwa Tidara.\nWersja: " + Version,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter
        });
        Application.Run(Win);
    }
}
