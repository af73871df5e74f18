/*
 * A modal WPF dialog that lists the document's non-template 3D views and lets the user choose two
 * different views. The user also enters a prompt, a keep-previous flag and a model. The caller
 * should read SelectedViewA, SelectedViewB, Prompt, KeepPreviousRenders and SelectedProvider only
 * after ShowDialog returns true; on cancel they keep their defaults. The prompt is loaded from
 * configuration and saved back on confirm. A credits link asks the backend for a checkout address
 * and opens it in the browser.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using DrariFen.Config;

namespace DrariFen.UI
{
    public partial class DualRenderDialog : Window
    {
        /// <summary>
        /// Sorted by name, and both combo boxes are filled from names projected from this list in
        /// the same order. A combo index therefore maps straight to a view here, and duplicate view
        /// names still resolve correctly because lookup is by index.
        /// </summary>
        private readonly List<View3D> _views;

        public string Prompt { get; private set; } = "";
        public bool KeepPreviousRenders { get; private set; }
        public string SelectedProvider { get; private set; } = "openai";
        public View3D? SelectedViewA { get; private set; }
        public View3D? SelectedViewB { get; private set; }

        public DualRenderDialog(Document doc)
        {
            InitializeComponent();
            CreditsText.Text = $"// credits: {ConfigManager.GetCachedCredits()}";

            _views = new FilteredElementCollector(doc)
                .OfClass(typeof(View3D))
                .Cast<View3D>()
                .Where(v => !v.IsTemplate)
                .OrderBy(v => v.Name)
                .ToList();

            var viewNames = _views.Select(v => v.Name).ToList();
            ViewAComboBox.ItemsSource = viewNames;
            ViewBComboBox.ItemsSource = viewNames;

            // Preselecting the first two views makes the default choice already valid. With one
            // view only A is set, and with none neither is, so the Render checks below refuse
            // until two distinct views exist.
            if (viewNames.Count >= 2)
            {
                ViewAComboBox.SelectedIndex = 0;
                ViewBComboBox.SelectedIndex = 1;
            }
            else if (viewNames.Count == 1)
            {
                ViewAComboBox.SelectedIndex = 0;
            }

            PromptTextBox.Text = ConfigManager.GetPrompt();
            PromptTextBox.Focus();
            PromptTextBox.SelectAll();
        }

        private void RenderButton_Click(object sender, RoutedEventArgs e)
        {
            if (ViewAComboBox.SelectedIndex < 0 || ViewBComboBox.SelectedIndex < 0)
            {
                MessageBox.Show("Please select both View A and View B.", "DrariFen", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Comparing indices rather than names means two views that share a name can still be
            // rendered together.
            if (ViewAComboBox.SelectedIndex == ViewBComboBox.SelectedIndex)
            {
                MessageBox.Show("Please select two different views.", "DrariFen", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(PromptTextBox.Text))
            {
                MessageBox.Show("Please enter a prompt.", "DrariFen", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            SelectedViewA = _views[ViewAComboBox.SelectedIndex];
            SelectedViewB = _views[ViewBComboBox.SelectedIndex];
            // Only the trimmed prompt is stored and saved.
            Prompt = PromptTextBox.Text.Trim();
            KeepPreviousRenders = KeepPreviousCheckBox.IsChecked == true;
            // Combo index 0 maps to the first provider string and any other index maps to the
            // second; the property default matches index 0.
            SelectedProvider = ModelComboBox.SelectedIndex == 0 ? "openai" : "nanobanana";

            // Saved before closing, so the next dialog that reads GetPrompt starts with this
            // prompt.
            ConfigManager.SavePrompt(Prompt);
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// An async void event handler, so every failure has to be caught here because nothing
        /// awaits it. Without a stored token it returns silently; otherwise it asks for a checkout
        /// address with the fixed argument "10" and opens it.
        /// </summary>
        private async void BuyCredits_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                string? jwt = ConfigManager.GetJwtToken();
                if (string.IsNullOrEmpty(jwt)) return;
                string? url = await Services.BackendRenderService.GetCheckoutUrl(jwt, "10");
                if (!string.IsNullOrEmpty(url))
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Failed to open checkout: " + ex.Message, "DrariFen");
            }
        }
    }
}
