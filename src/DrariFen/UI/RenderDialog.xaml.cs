/*
 * Modal dialog that collects a render prompt, a keep-previous-renders flag and a provider choice.
 * These are exposed through read-only properties after Render sets DialogResult to true. In rework
 * mode it changes its titles and loads and saves the rework prompt instead of the normal one
 * through ConfigManager. Credits first show the cached value and are refreshed from the backend
 * once the window loads, if a JWT is stored. Buying credits opens a checkout URL in the browser.
 * Logging out clears stored auth and closes with DialogResult false, the same result as Cancel.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using DrariFen.Config;
using DrariFen.Services;

namespace DrariFen.UI
{
    public partial class RenderDialog : Window
    {
        /// <summary>
        /// Selects which stored prompt RenderButton_Click saves back.
        /// </summary>
        private bool _isRework;

        /// <summary>
        /// These properties stay null or false unless Render was clicked with a non-blank prompt.
        /// </summary>
        public string Prompt { get; private set; }
        public bool KeepPreviousRenders { get; private set; }
        public string SelectedProvider { get; private set; }

        public RenderDialog(bool isRework = false)
        {
            InitializeComponent();
            _isRework = isRework;

            // Load credits
            CreditsText.Text = $"// credits: {ConfigManager.GetCachedCredits()}";

            // Load user email
            string email = ConfigManager.GetUserEmail();
            // With no stored email, the account line, its separator and the logout link are all
            // hidden.
            if (!string.IsNullOrEmpty(email))
            {
                UserEmailText.Text = email;
            }
            else
            {
                UserEmailText.Visibility = System.Windows.Visibility.Collapsed;
                AccountSeparator.Visibility = System.Windows.Visibility.Collapsed;
                LogoutLink.Visibility = System.Windows.Visibility.Collapsed;
            }

            if (isRework)
            {
                Title = "DrariFen // rework";
                SubtitleText.Text = "// rework";
                PromptTextBox.Text = ConfigManager.GetReworkPrompt();
                InfoText.Text = "The existing rendered image will be sent back to the AI with your new prompt.";
            }
            else
            {
                PromptTextBox.Text = ConfigManager.GetPrompt();
            }

            // Selecting the loaded prompt lets the first keystroke replace it.
            PromptTextBox.Focus();
            PromptTextBox.SelectAll();

            // The backend credit refresh is deferred to Loaded, so the window opens without
            // waiting on the network.
            Loaded += RenderDialog_Loaded;
        }

        private async void RenderDialog_Loaded(object sender, RoutedEventArgs e)
        {
            // Any failure is swallowed, leaving the cached credit count on screen.
            try
            {
                string jwt = ConfigManager.GetJwtToken();
                if (!string.IsNullOrEmpty(jwt))
                {
                    // GetCredits runs on a pool thread, and the await resumes on the UI thread,
                    // where CreditsText can be set.
                    int credits = await System.Threading.Tasks.Task.Run(() => BackendRenderService.GetCredits(jwt));
                    CreditsText.Text = $"// credits: {credits}";
                }
            }
            catch { }
        }

        private void RenderButton_Click(object sender, RoutedEventArgs e)
        {
            // A blank or whitespace-only prompt keeps the dialog open.
            if (string.IsNullOrWhiteSpace(PromptTextBox.Text))
            {
                MessageBox.Show("Please enter a prompt.", "DrariFen",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            Prompt = PromptTextBox.Text.Trim();
            KeepPreviousRenders = KeepPreviousCheckBox.IsChecked ?? false;
            // Index 0 maps to "openai"; any other index, including -1 when nothing is selected,
            // maps to "nanobanana".
            SelectedProvider = ModelComboBox.SelectedIndex == 0 ? "openai" : "nanobanana";

            if (_isRework)
            {
                ConfigManager.SaveReworkPrompt(Prompt);
            }
            else
            {
                ConfigManager.SavePrompt(Prompt);
            }

            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private async void BuyCredits_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                string jwt = ConfigManager.GetJwtToken();
                // Without a stored JWT the click does nothing and shows no message.
                if (string.IsNullOrEmpty(jwt)) return;

                string checkoutUrl = await BackendRenderService.GetCheckoutUrl(jwt, "10");
                if (!string.IsNullOrEmpty(checkoutUrl))
                {
                    // UseShellExecute lets the system open the URL with its default handler.
                    Process.Start(new ProcessStartInfo(checkoutUrl) { UseShellExecute = true });
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to open checkout: " + ex.Message, "DrariFen");
            }
        }

        private void Logout_Click(object sender, MouseButtonEventArgs e)
        {
            // Log out
            if (MessageBox.Show(
                "Are you sure you want to log out?",
                "DrariFen",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                ConfigManager.ClearAuth();
                // Logout returns false like Cancel, so a caller can tell the two apart only by
                // checking the stored auth.
                DialogResult = false;
                Close();
            }
        }
    }
}
