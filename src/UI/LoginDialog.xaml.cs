/*
 * A modal sign-in window with two modes that share the same controls. In the first, the user
 * enters email and password. Once the backend reports that verification is needed, the window
 * switches to code entry: the password field then holds the emailed code, and the two buttons
 * verify or resend it. A separate path opens browser sign-in under a fresh session id and polls
 * for the result. Each successful path stores the token, email and credits through ConfigManager,
 * sets JwtToken and Credits, and closes with DialogResult true.
 */
using System.Windows;
using DrariFen.Config;
using DrariFen.Services;

namespace DrariFen.UI
{
    public partial class LoginDialog : Window
    {
        /// <summary>
        /// Set just before SwitchToVerificationMode, so DoVerify and ResendVerification, which are
        /// reached only in that mode, always see the email that triggered it.
        /// </summary>
        private string? _pendingVerificationEmail;
        /// <summary>
        /// Nothing in this class sets it back to false, so once switched the window stays in
        /// code-entry mode until closed.
        /// </summary>
        private bool _isVerificationMode;
        /// <summary>
        /// Records which of the two password controls currently holds the text; GetPassword and the
        /// toggle both depend on it.
        /// </summary>
        private bool _passwordVisible;

        public string? JwtToken { get; private set; }
        public int Credits { get; private set; }

        public LoginDialog()
        {
            InitializeComponent();

            string email = ConfigManager.GetUserEmail();
            if (!string.IsNullOrEmpty(email))
                EmailTextBox.Text = email;

            EmailTextBox.Focus();
        }

        private async void SignInButton_Click(object sender, RoutedEventArgs e)
        {
            // The same button means sign in or verify depending on the mode.
            if (_isVerificationMode)
            {
                await DoVerify();
                return;
            }

            await DoAuth(false);
        }

        private async void RegisterButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isVerificationMode)
            {
                await ResendVerification();
                return;
            }

            // Outside verification mode this button opens a portal page in the default browser and
            // does not call DoAuth.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://render-portal.example/login") { UseShellExecute = true });
        }

        private async System.Threading.Tasks.Task DoAuth(bool isRegister)
        {
            // Trimmed before the check, so an email of only spaces counts as empty.
            string email = EmailTextBox.Text?.Trim();
            string password = GetPassword();

            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
            {
                StatusText.Text = "Please enter email and password.";
                return;
            }

            SetStatus(isRegister ? "Creating account..." : "Signing in...", false);

            try
            {
                if (isRegister)
                {
                    // Only the register path checks for verification here; when none is needed it
                    // falls through to Login with the same credentials.
                    var (requiresVerification, _, _) = await AuthService.Register(email, password);
                    if (requiresVerification)
                    {
                        _pendingVerificationEmail = email;
                        SwitchToVerificationMode();
                        return;
                    }
                }

                var (token, credits) = await AuthService.Login(email, password);
                JwtToken = token;
                Credits = credits;

                ConfigManager.SaveJwtToken(token);
                ConfigManager.SaveUserEmail(email);
                ConfigManager.SaveCachedCredits(credits);

                DialogResult = true;
                Close();
            }
            catch (RequiresVerificationException)
            {
                // Login can throw this for an account that is not yet verified; the window then
                // switches to code entry instead of showing an error.
                _pendingVerificationEmail = email;
                SwitchToVerificationMode();
            }
            catch (System.Exception ex)
            {
                SetStatus(ex.Message, true);
            }
        }

        private async System.Threading.Tasks.Task DoVerify()
        {
            // In verification mode the password field holds the code, so the same reader returns
            // it, whichever of the masked or plain controls is visible.
            string code = GetPassword()?.Trim();
            if (string.IsNullOrEmpty(code))
            {
                SetStatus("Please enter the verification code.", true);
                return;
            }

            SetStatus("Verifying...", false);

            try
            {
                var (token, credits) = await AuthService.Verify(_pendingVerificationEmail, code);
                JwtToken = token;
                Credits = credits;

                ConfigManager.SaveJwtToken(token);
                ConfigManager.SaveUserEmail(_pendingVerificationEmail);
                ConfigManager.SaveCachedCredits(credits);

                DialogResult = true;
                Close();
            }
            catch (System.Exception ex)
            {
                SetStatus(ex.Message, true);
            }
        }

        private async System.Threading.Tasks.Task ResendVerification()
        {
            SetStatus("Resending verification email...", false);
            try
            {
                await AuthService.ResendVerification(_pendingVerificationEmail);
                SetStatus("Verification email sent! Check your inbox and spam folder.", false);
            }
            catch (System.Exception ex)
            {
                SetStatus(ex.Message, true);
            }
        }

        private void SwitchToVerificationMode()
        {
            _isVerificationMode = true;
            HeaderSubtitle.Text = "// enter verification code";
            EmailTextBox.Text = _pendingVerificationEmail;
            EmailTextBox.IsEnabled = false;

            PasswordLabel.Text = "// verification code (check your email)";
            PasswordBox.Password = "";
            PasswordBox.Focus();

            SetStatus("We sent a 6-digit code to your email. Check spam folder. Expires in 30 min.", false);

            // Buttons are found by their caption text, so these strings have to match the captions
            // exactly. Each check reads the current caption, so a button already renamed by the
            // first check is not matched by the second.
            foreach (var child in AuthButtons.Children)
            {
                if (child is System.Windows.Controls.Button btn)
                {
                    if (btn.Content.ToString() == "CREATE ACCOUNT")
                        btn.Content = "RESEND CODE";
                    if (btn.Content.ToString() == "SIGN IN")
                        btn.Content = "VERIFY";
                }
            }
        }

        private async void GoogleSignIn_Click(object sender, RoutedEventArgs e)
        {
            SetStatus("Opening Google Sign-In...", false);
            // Disabled while polling so a second click cannot start a parallel session; the
            // finally block re-enables it.
            GoogleSignInButton.IsEnabled = false;

            try
            {
                // Generate session ID and open browser
                string sessionId = System.Guid.NewGuid().ToString();
                // The random session id links the browser sign-in to the polls below.
                string loginUrl = $"https://render-auth.example/auth/google?session={sessionId}";
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(loginUrl) { UseShellExecute = true });

                SetStatus("Waiting for Google sign-in... Complete it in your browser.", false);

                // Poll for completion
                for (int i = 0; i < 120; i++) // 2 min timeout
                {
                    await System.Threading.Tasks.Task.Delay(1000);
                    try
                    {
                        // Any exception from a poll is treated as "not ready", so network errors
                        // keep polling until the loop runs out.
                        var result = await AuthService.PollGoogleAuth(sessionId);
                        if (!result.pending)
                        {
                            JwtToken = result.token;
                            Credits = result.credits;
                            ConfigManager.SaveJwtToken(result.token);
                            ConfigManager.SaveUserEmail(result.email);
                            ConfigManager.SaveCachedCredits(result.credits);
                            DialogResult = true;
                            Close();
                            return;
                        }
                    }
                    catch { /* not ready yet */ }
                }

                SetStatus("Google sign-in timed out. Please try again.", true);
            }
            catch (System.Exception ex)
            {
                SetStatus("Google sign-in failed: " + ex.Message, true);
            }
            finally
            {
                GoogleSignInButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Copies the text between the masked PasswordBox and the plain TextBox on each toggle, so
        /// the visible control always holds the current value.
        /// </summary>
        private void TogglePassword_Click(object sender, RoutedEventArgs e)
        {
            _passwordVisible = !_passwordVisible;

            if (_passwordVisible)
            {
                PasswordTextBox.Text = PasswordBox.Password;
                PasswordBox.Visibility = Visibility.Collapsed;
                PasswordTextBox.Visibility = Visibility.Visible;
                TogglePasswordButton.Content = "🔒";
                PasswordTextBox.Focus();
                // Places the caret at the end of the revealed text so typing continues where it
                // left off.
                PasswordTextBox.CaretIndex = PasswordTextBox.Text.Length;
            }
            else
            {
                PasswordBox.Password = PasswordTextBox.Text;
                PasswordTextBox.Visibility = Visibility.Collapsed;
                PasswordBox.Visibility = Visibility.Visible;
                TogglePasswordButton.Content = "👁";
                PasswordBox.Focus();
            }
        }

        private string GetPassword()
        {
            return _passwordVisible ? PasswordTextBox.Text : PasswordBox.Password;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void SetStatus(string text, bool isError)
        {
            // Dark red marks errors, the same colour as the ribbon icons; grey marks progress
            // messages.
            StatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                isError
                    ? System.Windows.Media.Color.FromRgb(139, 0, 0)
                    : System.Windows.Media.Color.FromRgb(102, 102, 102)
            );
            StatusText.Text = text;
        }
    }
}
