using System;
using System.Windows;

namespace UtilidadesModernDialog
{
    public static class DialogHelper
    {
        /// <summary>
        /// Configura un diálogo para que sea completamente responsive
        /// </summary>
        public static void MakeDialogResponsive(Window dialog, 
            double minWidth = 300, 
            double minHeight = 200,
            double maxWidth = 800, 
            double maxHeight = 600)
        {
            // A null window is ignored.
            if (dialog == null) return;
            
            // Configurar límites mínimos
            dialog.MinWidth = minWidth;
            dialog.MinHeight = minHeight;
            
            // Ajustar tamaño según la pantalla
            AdjustSizeToScreen(dialog, maxWidth, maxHeight);
            
            // Centrar en la pantalla o en el propietario
            CenterDialogOnOwnerOrScreen(dialog);
        }

        private static void AdjustSizeToScreen(Window dialog, double preferredMaxWidth, double preferredMaxHeight)
        {
            var workingArea = SystemParameters.WorkArea;
            var maxHeight = workingArea.Height * 0.9;
            var maxWidth = workingArea.Width * 0.9;
            
            // The effective maximum is the smaller of the preferred limit and 90% of the work
            // area. For example, on a 1000 pixel high work area, 600 beats 900.
            dialog.MaxHeight = Math.Min(preferredMaxHeight, maxHeight);
            dialog.MaxWidth = Math.Min(preferredMaxWidth, maxWidth);
            
            // Asegurar que el tamaño actual no exceda los límites
            if (dialog.ActualHeight > dialog.MaxHeight)
                dialog.Height = dialog.MaxHeight;
            if (dialog.ActualWidth > dialog.MaxWidth)
                dialog.Width = dialog.MaxWidth;
        }

        private static void CenterDialogOnOwnerOrScreen(Window dialog)
        {
            var workingArea = SystemParameters.WorkArea;
            
            if (dialog.Owner != null)
            {
                // Like ModernDialogWindow, this uses the owner's rendered size, which is set also
                // when the owner sizes to content.
                dialog.Left = dialog.Owner.Left + (dialog.Owner.ActualWidth - dialog.ActualWidth) / 2;
                dialog.Top = dialog.Owner.Top + (dialog.Owner.ActualHeight - dialog.ActualHeight) / 2;
            }
            else
            {
                dialog.Left = workingArea.Left + (workingArea.Width - dialog.ActualWidth) / 2;
                dialog.Top = workingArea.Top + (workingArea.Height - dialog.ActualHeight) / 2;
            }
            
            // Asegurar que no se salga de la pantalla
            EnsureVisibleOnScreen(dialog, workingArea);
        }

        private static void EnsureVisibleOnScreen(Window dialog, Rect workingArea)
        {
            if (dialog.Left < workingArea.Left)
                dialog.Left = workingArea.Left + 10;
            
            // The right and bottom checks run after the left and top ones, so a too-large window
            // ends up aligned right or bottom until the size adjustment below.
            if (dialog.Left + dialog.ActualWidth > workingArea.Right)
                dialog.Left = workingArea.Right - dialog.ActualWidth - 10;
            
            if (dialog.Top < workingArea.Top)
                dialog.Top = workingArea.Top + 10;
            
            if (dialog.Top + dialog.ActualHeight > workingArea.Bottom)
                dialog.Top = workingArea.Bottom - dialog.ActualHeight - 10;
            
            // Ajustar tamaño si es mayor que la pantalla
            if (dialog.ActualWidth > workingArea.Width - 20)
            {
                // This shrinks the window to the work area minus a 10 pixel margin on each side
                // and pins it to the left edge.
                dialog.Width = workingArea.Width - 20;
                dialog.Left = workingArea.Left + 10;
            }
            
            if (dialog.ActualHeight > workingArea.Height - 20)
            {
                dialog.Height = workingArea.Height - 20;
                dialog.Top = workingArea.Top + 10;
            }
        }
    }
}
