/*
 * Shows a progress window whose title, message and optional cancel button are set at construction.
 * The update methods and SafeClose can be called from any thread, since each one re-invokes itself
 * on the window's dispatcher when called from another thread. The cancel button stops nothing
 * itself: it only sets a flag that the running work has to poll through IsCancelled.
 */
using System.Windows;
using System.Windows.Controls.Primitives;

namespace UtilidadesModernDialog
{
    public partial class ProgressWindow : Window
    {
        /// <summary>
        /// Set only by BtnCancel_Click and never reset, so once cancelled the window stays
        /// cancelled.
        /// </summary>
        private bool _isCancelled = false;

        public bool IsCancelled => _isCancelled;

        public ProgressWindow(string title = "Procesando...", string message = "Por favor espere mientras se procesan los datos...", bool showCancelButton = false)
        {
            InitializeComponent();

            txtTitle.Text = title;
            txtMessage.Text = message;
            btnCancel.Visibility = showCancelButton ? Visibility.Visible : Visibility.Collapsed;
        }

        public void UpdateProgress(int percentage, string? message = null)
        {
            if (!Dispatcher.CheckAccess())
            {
                // Invoke blocks the calling thread until the update has run on the UI thread.
                Dispatcher.Invoke(() => UpdateProgress(percentage, message));
                return;
            }

            // The bar's own range limits the value, but the text shows the raw number, so 120
            // shows "120%".
            progressBar.Value = percentage;
            txtPercentage.Text = $"{percentage}%";

            // A null or empty message keeps the current text.
            if (!string.IsNullOrEmpty(message))
            {
                txtMessage.Text = message;
            }
        }

        public void UpdateMessage(string message)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => UpdateMessage(message));
                return;
            }

            txtMessage.Text = message;
        }

        public void SetIndeterminate(bool indeterminate)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => SetIndeterminate(indeterminate));
                return;
            }

            // In indeterminate mode the percentage text is hidden, and it is shown again when
            // switched back.
            if (indeterminate)
            {
                progressBar.IsIndeterminate = true;
                txtPercentage.Visibility = Visibility.Collapsed;
            }
            else
            {
                progressBar.IsIndeterminate = false;
                txtPercentage.Visibility = Visibility.Visible;
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            _isCancelled = true;
            btnCancel.IsEnabled = false;
            btnCancel.Content = "Cancelando...";
            // Already on the UI thread here, so UpdateMessage runs directly.
            UpdateMessage("Cancelando operación...");
        }

        public void SafeClose()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(SafeClose);
                return;
            }

            // Any exception from Close is swallowed, so callers never see a failure from closing.
            try
            {
                Close();
            }
            catch
            {
                // Ignorar errores al cerrar
            }
        }
    }
}
