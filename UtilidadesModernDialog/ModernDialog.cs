using System.Windows;

namespace UtilidadesModernDialog
{
    /// <summary>
    /// Clase estática que proporciona diálogos modernos con estilo de barra de título oscura
    /// </summary>
    public static class ModernDialog
    {
        /// <summary>
        /// Muestra un diálogo de información
        /// </summary>
        /// <param name="message">Mensaje a mostrar</param>
        /// <param name="title">Título del diálogo</param>
        /// <param name="owner">Ventana propietaria</param>
        public static void ShowInformation(string message, string title = "Información", Window? owner = null)
        {
            // Every wrapper builds a config and shows a modal window, so the call blocks until the
            // window closes; passing an owner lets the window center itself over that window.
            var config = new ModernDialogConfig
            {
                Title = title,
                Message = message,
                DialogType = DialogType.Information,
                Buttons = DialogButtons.OK,
                Owner = owner
            };

            var dialog = new ModernDialogWindow(config);
            dialog.ShowDialog();
        }

        /// <summary>
        /// Muestra un diálogo de advertencia
        /// </summary>
        /// <param name="message">Mensaje a mostrar</param>
        /// <param name="title">Título del diálogo</param>
        /// <param name="owner">Ventana propietaria</param>
        public static void ShowWarning(string message, string title = "Advertencia", Window? owner = null)
        {
            var config = new ModernDialogConfig
            {
                Title = title,
                Message = message,
                DialogType = DialogType.Warning,
                Buttons = DialogButtons.OK,
                Owner = owner
            };

            var dialog = new ModernDialogWindow(config);
            dialog.ShowDialog();
        }

        /// <summary>
        /// Muestra un diálogo de error
        /// </summary>
        /// <param name="message">Mensaje a mostrar</param>
        /// <param name="title">Título del diálogo</param>
        /// <param name="owner">Ventana propietaria</param>
        /// <param name="detailedMessage">Mensaje detallado (técnico)</param>
        public static void ShowError(string message, string title = "Error", Window? owner = null, string? detailedMessage = null)
        {
            // The detailed message is only shown when it is not null, empty or whitespace. In that
            // case the dialog width becomes at least 650 so technical text has room.
            var config = new ModernDialogConfig
            {
                Title = title,
                Message = message,
                DetailedMessage = detailedMessage,
                DialogType = DialogType.Error,
                Buttons = DialogButtons.OK,
                Owner = owner
            };

            var dialog = new ModernDialogWindow(config);
            dialog.ShowDialog();
        }

        /// <summary>
        /// Muestra un diálogo de éxito
        /// </summary>
        /// <param name="message">Mensaje a mostrar</param>
        /// <param name="title">Título del diálogo</param>
        /// <param name="owner">Ventana propietaria</param>
        public static void ShowSuccess(string message, string title = "Éxito", Window? owner = null)
        {
            var config = new ModernDialogConfig
            {
                Title = title,
                Message = message,
                DialogType = DialogType.Success,
                Buttons = DialogButtons.OK,
                Owner = owner
            };

            var dialog = new ModernDialogWindow(config);
            dialog.ShowDialog();
        }

        /// <summary>
        /// Muestra un diálogo de pregunta (Sí/No)
        /// </summary>
        /// <param name="message">Mensaje a mostrar</param>
        /// <param name="title">Título del diálogo</param>
        /// <param name="owner">Ventana propietaria</param>
        /// <returns>true si el usuario selecciona Sí, false en caso contrario</returns>
        public static bool ShowQuestion(string message, string title = "Confirmación", Window? owner = null)
        {
            var config = new ModernDialogConfig
            {
                Title = title,
                Message = message,
                DialogType = DialogType.Question,
                Buttons = DialogButtons.YesNo,
                Owner = owner
            };

            // ShowDialog's return value is ignored because Result carries the exact button.
            // Closing by Escape gives No.
            var dialog = new ModernDialogWindow(config);
            dialog.ShowDialog();
            
            // Any result other than Yes returns false, including No from Escape and None if the
            // window closes some other way.
            return dialog.Result == DialogResultType.Yes;
        }

        /// <summary>
        /// Muestra un diálogo de pregunta (Sí/No/Cancelar)
        /// </summary>
        /// <param name="message">Mensaje a mostrar</param>
        /// <param name="title">Título del diálogo</param>
        /// <param name="owner">Ventana propietaria</param>
        /// <returns>DialogResultType indicando la opción seleccionada</returns>
        public static DialogResultType ShowQuestionYesNoCancel(string message, string title = "Confirmación", Window? owner = null)
        {
            var config = new ModernDialogConfig
            {
                Title = title,
                Message = message,
                DialogType = DialogType.Question,
                Buttons = DialogButtons.YesNoCancel,
                Owner = owner
            };

            var dialog = new ModernDialogWindow(config);
            dialog.ShowDialog();
            
            // This can be None when the window closes without any button or key setting a result.
            return dialog.Result;
        }

        /// <summary>
        /// Muestra un diálogo de confirmación (Aceptar/Cancelar)
        /// </summary>
        /// <param name="message">Mensaje a mostrar</param>
        /// <param name="title">Título del diálogo</param>
        /// <param name="owner">Ventana propietaria</param>
        /// <returns>true si el usuario selecciona Aceptar, false en caso contrario</returns>
        public static bool ShowConfirmation(string message, string title = "Confirmación", Window? owner = null)
        {
            // This uses the Question icon with OK/Cancel buttons; Enter does not confirm with this
            // button set, only a click on Aceptar does.
            var config = new ModernDialogConfig
            {
                Title = title,
                Message = message,
                DialogType = DialogType.Question,
                Buttons = DialogButtons.OKCancel,
                Owner = owner
            };

            var dialog = new ModernDialogWindow(config);
            dialog.ShowDialog();
            
            // Only OK counts as confirmation; Cancel, Escape or None all return false.
            return dialog.Result == DialogResultType.OK;
        }

        /// <summary>
        /// Muestra un diálogo personalizado
        /// </summary>
        /// <param name="config">Configuración del diálogo</param>
        /// <returns>DialogResultType indicando la opción seleccionada</returns>
        public static DialogResultType ShowCustom(ModernDialogConfig config)
        {
            // For DialogButtons.Custom, a button appears only for each non-blank
            // CustomButtonNText. If all three are blank there are no buttons and only Escape
            // closes the dialog, with Cancel as the result.
            var dialog = new ModernDialogWindow(config);
            dialog.ShowDialog();
            return dialog.Result;
        }
    }
}
