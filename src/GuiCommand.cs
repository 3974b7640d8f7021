/*
 * Maps command names to handlers. The open-files handler ignores its arguments, shows a
 * multi-select file dialog and hands the picks to the player.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace MpvNet.Windows
{
    /// <summary>The commands the windows run by name.</summary>
    public class GuiCommand
    {
        public static GuiCommand Current { get; } = new GuiCommand();

        public Dictionary<string, Action<string[]>> Commands { get; } = new Dictionary<string, Action<string[]>>
        {
            ["open-files"] = OpenFiles,
        };

        static void OpenFiles(string[] args)
        {
            // The first pick replaces what plays and the rest are queued with append-play.
            using (var dialog = new OpenFileDialog { Multiselect = true })
                if (dialog.ShowDialog() == DialogResult.OK)
                    Global.Player.LoadFiles(dialog.FileNames, true, false);
        }
    }
}
