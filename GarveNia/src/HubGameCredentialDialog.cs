/*
 * Supplies the game sign-in dialog and the storage notice it shows. Prompt builds a modal form
 * with fixed starting positions, then remeasures its labels and buttons and restacks them so
 * wrapped text and longer captions fit. It reports the typed password or a forget request through
 * its out parameters.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace GarveNia
{
    internal static class HubGameCredentialDialog
    {
        /// <summary>
        /// Only tbc gets the in-memory wording; every other accepted expansion gets the Config.wtf
        /// plain-text warning. GameExpansion.Require runs on the value first.
        /// </summary>
        internal static string StorageNotice(string expansion)
        {
            return Norrimex.Updater.GameExpansion.Require(expansion)
                    == "tbc"
                ? "The launcher keeps its copy encrypted for your Windows account. "
                    + "TBC receives the password once in memory. Config.wtf holds "
                    + "a temporary sign-in marker."
                : "The launcher keeps its copy encrypted for your Windows account. "
                    + "A profile launch also writes the password into that client's "
                    + "Config.wtf as plain text, and it stays there after the game "
                    + "closes.";
        }

        /// <summary>
        /// Returns true with forget set when the forget button closes the dialog, and true with the
        /// password on OK. It returns false on cancel or when the window is closed, and password
        /// stays null unless OK was chosen.
        /// </summary>
        internal static bool Prompt(IWin32Window owner, string accountLabel,
            bool hasSavedPassword, string expansion,
            out string password, out bool forget)
        {
            password = null;
            forget = false;
            using (Form dialog = new Form())
            using (TextBox input = new TextBox())
            {
                dialog.Text = "Game sign-in";
                dialog.ClientSize = new Size(490, 292);
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.MaximizeBox = false;
                dialog.MinimizeBox = false;
                dialog.BackColor = Color.FromArgb(18, 19, 21);
                dialog.ForeColor = Color.FromArgb(238, 233, 220);
                dialog.Font = new Font("Segoe UI", 10F);
                Label title = new Label
                {
                    Text = accountLabel,
                    Left = 24,
                    Top = 24,
                    Width = 440,
                    Height = 30,
                    Font = new Font("Segoe UI", 14F, FontStyle.Bold)
                };
                Label hint = new Label
                {
                    Text = "Enter this game account's password once. "
                        + "The website does not provide it.",
                    Left = 24,
                    Top = 65,
                    Width = 440,
                    Height = 42
                };
                input.Left = 24;
                input.Top = 113;
                input.Width = 440;
                input.Height = 30;
                input.UseSystemPasswordChar = true;
                input.MaxLength = 128;
                input.BackColor = Color.FromArgb(30, 31, 33);
                input.ForeColor = dialog.ForeColor;
                Label storageNotice = new Label
                {
                    Text = StorageNotice(expansion),
                    Left = 24,
                    Top = 155,
                    Width = 440,
                    Height = 76,
                    ForeColor = Color.FromArgb(180, 177, 168)
                };
                // Starts disabled; the TextChanged handler below enables it only while the text is
                // a supported password.
                Button save = new Button
                {
                    Text = hasSavedPassword ? "Update password" : "Save password",
                    Left = 328,
                    Top = 237,
                    Width = 136,
                    Height = 34,
                    DialogResult = DialogResult.OK,
                    Enabled = false
                };
                Button cancel = new Button
                {
                    Text = "Cancel",
                    Left = 230,
                    Top = 237,
                    Width = 90,
                    Height = 34,
                    DialogResult = DialogResult.Cancel
                };
                dialog.Controls.AddRange(new Control[] {
                    title, hint, input, storageNotice, save, cancel
                });
                input.TextChanged += (sender, args) =>
                    save.Enabled = HubSavedLogin.IsSupportedPassword(input.Text);
                Button forgetButton = null;
                // The forget button is offered only when a password is already saved; its No
                // result is how Prompt tells forget apart from cancel.
                if (hasSavedPassword)
                {
                    forgetButton = new Button
                    {
                        Text = "Forget launcher copy",
                        Left = 24,
                        Top = 237,
                        Width = 195,
                        Height = 34,
                        DialogResult = DialogResult.No
                    };
                    dialog.Controls.Add(forgetButton);
                }
                // Gives the height of a label's text wrapped to the label's width, plus 4 pixels.
                Func<Label, int> measure = label => TextRenderer.MeasureText(
                    label.Text, label.Font, new Size(label.Width, int.MaxValue),
                    TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak).Height + 4;
                // The positions set above are overwritten here: each block is stacked below the
                // measured bottom of the one before it.
                title.Height = measure(title);
                hint.Top = title.Bottom + 10;
                hint.Height = measure(hint);
                input.Top = hint.Bottom + 6;
                storageNotice.Top = input.Bottom + 12;
                storageNotice.Height = measure(storageNotice);
                // Buttons grow to fit their captions but never shrink below their set size;
                // forgetButton is null when it is not shown.
                foreach (Button button in new[] { save, cancel, forgetButton })
                {
                    if (button == null) continue;
                    Size text = TextRenderer.MeasureText(button.Text, button.Font);
                    button.Width = Math.Max(button.Width, text.Width + 24);
                    button.Height = Math.Max(button.Height, text.Height + 14);
                }
                // The dialog widens when the button row needs more than 490. With all three
                // buttons at their set widths the row needs 24 + 195 + 16 + 90 + 8 + 136 + 26 =
                // 495, so the dialog becomes 495 wide.
                int clientWidth = Math.Max(dialog.ClientSize.Width,
                    24 + (forgetButton == null ? 0 : forgetButton.Width + 16)
                    + cancel.Width + 8 + save.Width + 26);
                // Save and cancel are right-aligned with a 26-pixel margin, while the forget
                // button keeps its left position of 24.
                save.Left = clientWidth - 26 - save.Width;
                cancel.Left = save.Left - 8 - cancel.Width;
                save.Top = cancel.Top = storageNotice.Bottom + 6;
                if (forgetButton != null) forgetButton.Top = save.Top;
                dialog.ClientSize = new Size(clientWidth, save.Bottom + 21);
                dialog.AcceptButton = save;
                dialog.CancelButton = cancel;
                // Focus goes to the password box once the dialog is shown.
                dialog.Shown += (sender, args) => input.Focus();
                DialogResult result = dialog.ShowDialog(owner);
                if (result == DialogResult.No)
                {
                    forget = true;
                    return true;
                }
                if (result != DialogResult.OK) return false;
                password = input.Text;
                // The text box is cleared after its text has been copied out.
                input.Clear();
                return true;
            }
        }
    }
}
