using System.Windows;
using System.Windows.Controls;

using UtilidadesModernDialog;

namespace RALSALIA.Views
{
    /// <summary>
    /// Diálogo para aplicar un valor a una columna completa del grid.
    /// Muestra advertencia especial sobre la sobreescritura de datos existentes.
    /// </summary>
    /// <remarks>
    /// <see cref="SelectedOption"/> contiene la opción elegida por el usuario.
    /// Overwrite es una operación destructiva y requiere doble confirmación. KeepExisting es el valor por defecto.
    /// </remarks>
    public partial class ApplyToColumnDialog : Window
    {
        public ApplyToColumnOption SelectedOption { get; private set; }
        public string ColumnName { get; }
        public string SourceValue { get; }
        public string AffectedRowsText { get; }

        public ApplyToColumnDialog(string columnName, string sourceValue, int totalRows)
        {
            InitializeComponent();
            ColumnName = columnName;
            SourceValue = sourceValue;
            // For totalRows = 12: "Se aplicará a 12 fila(s) visible(s) en el grid."
            AffectedRowsText = $"Se aplicará a {totalRows} fila(s) visible(s) en el grid.";
            // DialogResult is true with Overwrite only after both questions are accepted.
            SelectedOption = ApplyToColumnOption.KeepExisting;

            // Set after the properties, which raise no change notification, so bindings read final
            // values.
            DataContext = this;

            // Runs on Loaded, once the window exists; 580 and 400 match the XAML Width and Height.
            Loaded += (s, e) => DialogHelper.MakeDialogResponsive(this, 580, 400, 800, 900);
        }

        private void BtnOverwrite_Click(object sender, RoutedEventArgs e)
        {
            SelectedOption = ApplyToColumnOption.Overwrite;

            // Advertencia especial para operación destructiva
            bool confirmed = ModernDialog.ShowQuestion(
                "⚠ ADVERTENCIA ⚠\n\n" +
                "¿Está seguro de que desea SOBREESCRIBIR todos los valores existentes en la columna?\n\n" +
                $"Columna: {ColumnName}\n" +
                $"Nuevo valor: {SourceValue}\n" +
                $"Filas afectadas: {AffectedRowsText}\n\n" +
                "Esta acción reemplazará TODOS los datos, incluyendo valores que ya existen.\n" +
                "Esta operación NO se puede deshacer fácilmente.\n\n" +
                "¿Desea continuar?",
                "⚠ Confirmar Sobreescritura",
                this);

            // Doble confirmación SOLO si el usuario confirmó la primera pregunta
            if (confirmed)
            {
                // Asked only after the first question is accepted; declining either keeps the
                // dialog open.
                if (!ModernDialog.ShowQuestion(
                    "ÚLTIMA CONFIRMACIÓN\n\n" +
                    "Se sobreescribirán TODOS los valores de la columna.\n" +
                    "¿Está absolutamente seguro?",
                    "⚠ Confirmación Final",
                    this))
                {
                    // Segunda confirmación rechazada, no hacer nada
                    return;
                }

                // Ambas confirmaciones aceptadas, proceder con Overwrite
                DialogResult = true;
                Close();
            }
            // Si el usuario canceló la primera confirmación, no hacer nada (mantiene el diálogo abierto)
        }

        private void BtnKeepExisting_Click(object sender, RoutedEventArgs e)
        {
            SelectedOption = ApplyToColumnOption.KeepExisting;
            // Setting DialogResult requires the window to be shown with ShowDialog. Enter also
            // triggers this button (IsDefault).
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Esc also triggers this button (IsCancel); closing from the title bar leaves
            // SelectedOption unchanged.
            SelectedOption = ApplyToColumnOption.Cancel;
            DialogResult = false;
            Close();
        }
    }
}
