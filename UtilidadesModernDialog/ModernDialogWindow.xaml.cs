/*
 * Builds a modal WPF dialog from a ModernDialogConfig. The constructor loads the XAML controls,
 * then ConfigureDialog fills in the title, message and optional details, sets the owner, picks the
 * icon and colour, creates the buttons and sets a starting width. A button click, or Escape or
 * Enter where handled, writes the chosen DialogResultType to Result, sets DialogResult and closes
 * the window, so callers read Result after ShowDialog returns. A Loaded handler later clamps the
 * window to the screen's work area and centres it on a loaded owner.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace UtilidadesModernDialog
{
    public partial class ModernDialogWindow : Window
    {
        /// <summary>
        /// Kept for the window's lifetime because OnKeyDown reads Buttons from it to map Escape and
        /// Enter after configuration is done.
        /// </summary>
        private ModernDialogConfig _config;
        /// <summary>
        /// Stays None unless a button or key handler sets it, so a window closed any other way
        /// reports None.
        /// </summary>
        public DialogResultType Result { get; private set; } = DialogResultType.None;

        /// <summary>
        /// A null config fails as soon as ConfigureDialog reads its members.
        /// </summary>
        public ModernDialogWindow(ModernDialogConfig config)
        {
            // Must run first so the named XAML controls exist before ConfigureDialog uses them.
            InitializeComponent();
            _config = config;
            ConfigureDialog();
        }

        private void ConfigureDialog()
        {
            // Only these three controls are checked; the others are used without a null check.
            if (IconText == null || TitleText == null || IconBorder == null)
            {
                throw new System.InvalidOperationException("Los controles del diálogo no están inicializados correctamente.");
            }

            Title = _config.Title;
            TitleText.Text = _config.Title;
            TitleText.Visibility = Visibility.Visible;
            MessageText.Text = _config.Message;

            // The expander is shown only for non-blank details; otherwise it keeps whatever
            // visibility the XAML gives it.
            if (!string.IsNullOrWhiteSpace(_config.DetailedMessage))
            {
                DetailsExpander.Visibility = Visibility.Visible;
                DetailedMessageText.Text = _config.DetailedMessage;
            }

            // Solo establecer Owner si es necesario para cálculos responsive
            if (_config.Owner != null)
            {
                // Set before ShowDialog so the Loaded handler in AdjustWindowSize can centre
                // against it.
                Owner = _config.Owner;
            }

            ConfigureDialogType();
            ConfigureButtons();
            AdjustWindowSize();
            
            // Forzar el cálculo del layout después de aplicar cambios
            UpdateLayout();
        }

        private void ConfigureDialogType()
        {
            IconText.Visibility = Visibility.Visible;
            IconBorder.Visibility = Visibility.Visible;

            // A value outside these five cases leaves the icon background and text as the XAML
            // defines them.
            switch (_config.DialogType)
            {
                case DialogType.Information:
                    IconBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#007ACC"));
                    IconText.Text = "ℹ";
                    break;

                case DialogType.Warning:
                    IconBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFA500"));
                    IconText.Text = "⚠";
                    break;

                case DialogType.Error:
                    IconBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D32F2F"));
                    IconText.Text = "✕";
                    break;

                case DialogType.Question:
                    IconBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#7B1FA2"));
                    IconText.Text = "?";
                    break;

                case DialogType.Success:
                    IconBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#388E3C"));
                    IconText.Text = "✓";
                    break;
            }
        }

        private void ConfigureButtons()
        {
            // Clearing first makes the panel hold only the buttons for this config.
            ButtonsPanel.Children.Clear();

            switch (_config.Buttons)
            {
                case DialogButtons.OK:
                    AddButton("Aceptar", DialogResultType.OK, "PrimaryButton");
                    break;

                case DialogButtons.OKCancel:
                    // With IsCancel, Escape would also trigger the cancel button; OnKeyDown handles
                    // Escape too and gives the same result as that button.
                    AddButton("Cancelar", DialogResultType.Cancel, "SecondaryButton", isCancel: true);
                    AddButton("Aceptar", DialogResultType.OK, "PrimaryButton");
                    break;

                case DialogButtons.YesNo:
                    AddButton("No", DialogResultType.No, "SecondaryButton", isCancel: true);
                    AddButton("Sí", DialogResultType.Yes, "SuccessButton");
                    break;

                case DialogButtons.YesNoCancel:
                    // Here Cancel, not No, is the cancel button, so Escape gives Cancel, which
                    // matches OnKeyDown.
                    AddButton("Cancelar", DialogResultType.Cancel, "SecondaryButton", isCancel: true);
                    AddButton("No", DialogResultType.No, "SecondaryButton");
                    AddButton("Sí", DialogResultType.Yes, "SuccessButton");
                    break;

                case DialogButtons.Custom:
                    // Each custom button is added only for non-blank text; with all three blank
                    // the panel is empty, and only Escape (giving Cancel) or closing the window
                    // ends the dialog, since Enter is ignored for Custom.
                    if (!string.IsNullOrWhiteSpace(_config.CustomButton1Text))
                        AddButton(_config.CustomButton1Text!, DialogResultType.Custom1, "SecondaryButton");
                    if (!string.IsNullOrWhiteSpace(_config.CustomButton2Text))
                        AddButton(_config.CustomButton2Text!, DialogResultType.Custom2, "SecondaryButton");
                    if (!string.IsNullOrWhiteSpace(_config.CustomButton3Text))
                        AddButton(_config.CustomButton3Text!, DialogResultType.Custom3, "PrimaryButton");
                    break;
            }
        }

        private void AddButton(string text, DialogResultType result, string styleName, bool isCancel = false)
        {
            // FindResource throws if the style key is not found in the window's or the
            // application's resources.
            var button = new Button
            {
                Content = text,
                Style = (Style)FindResource(styleName),
                Margin = new Thickness(5, 0, 0, 0),
                IsCancel = isCancel
            };

            // The lambda captures this button's result, so each button reports its own value.
            button.Click += (s, e) =>
            {
                Result = result;
                // Only Cancel and No give false; OK, Yes and all three Custom results give true.
                // Setting DialogResult only works on a window shown with ShowDialog.
                DialogResult = result != DialogResultType.Cancel && result != DialogResultType.No;
                Close();
            };

            ButtonsPanel.Children.Add(button);
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only a single click starts a drag, so a double-click on the title bar does not.
            if (e.ClickCount == 1)
                DragMove();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);

            if (e.Key == Key.Escape)
            {
                // Escape gives the result of the dialog's cancel button: No for YesNo, else Cancel.
                Result = _config.Buttons == DialogButtons.YesNo ? DialogResultType.No : DialogResultType.Cancel;
                DialogResult = false;
                Close();
            }
            else if (e.Key == Key.Enter)
            {
                // Enter acts only for OK, YesNo and YesNoCancel; for OKCancel and Custom it does
                // nothing here.
                if (_config.Buttons == DialogButtons.OK)
                {
                    Result = DialogResultType.OK;
                    DialogResult = true;
                    Close();
                }
                else if (_config.Buttons == DialogButtons.YesNo || _config.Buttons == DialogButtons.YesNoCancel)
                {
                    Result = DialogResultType.Yes;
                    DialogResult = true;
                    Close();
                }
            }
        }

        /// <summary>
        /// Ajusta el tamaño de la ventana con control responsive completo
        /// </summary>
        private void AdjustWindowSize()
        {
            // Establecer límites
            MinWidth = _config.MinWidth;
            // The limits come from the config, by default 350 and 800.
            MaxWidth = _config.MaxWidth;
            
            // Calcular el ancho inicial basado en el contenido antes de cargar
            int messageLength = _config.Message?.Length ?? 0;
            // A null title or message counts as length 0.
            int titleLength = _config.Title?.Length ?? 0;
            int maxTextLength = Math.Max(messageLength, titleLength);
            
            // Ajustar ancho basado en contenido
            double calculatedWidth;
            // The longer of the message and the title picks the width. For example, a
            // 120-character message with a 10-character title gives 480; adding a detailed message
            // raises that to 650; with the default limits the clamp below keeps 650, and with
            // MaxWidth set to 500 it becomes 500.
            if (maxTextLength < 50)
                calculatedWidth = 380;
            else if (maxTextLength < 150)
                calculatedWidth = 480;
            else if (maxTextLength < 300)
                calculatedWidth = 600;
            else
                calculatedWidth = 700;
            
            // Si hay mensaje detallado, aumentar el ancho
            if (!string.IsNullOrWhiteSpace(_config.DetailedMessage))
            {
                calculatedWidth = Math.Max(calculatedWidth, 650);
            }
            
            // Establecer ancho inicial
            Width = Math.Max(MinWidth, Math.Min(calculatedWidth, MaxWidth));
            // The width stays fixed while the height follows the content.
            SizeToContent = SizeToContent.Height;
            
            // Suscribirse al evento Loaded para ajustes finales (se añade ANTES de ShowDialog)
            Loaded += (s, e) =>
            {
                // Forces a layout pass so ActualWidth and ActualHeight reflect the current content
                // before they are compared.
                UpdateLayout();
                
                // Obtener el área de trabajo de la pantalla
                var workingArea = SystemParameters.WorkArea;
                
                // Verificar que no exceda el área de trabajo
                if (ActualWidth > workingArea.Width * 0.9)
                {
                    // The cap is 90% of the work area; for a 1920-wide work area that is 1728, so
                    // it only matters when MaxWidth is above that.
                    Width = workingArea.Width * 0.9;
                }
                
                if (ActualHeight > workingArea.Height * 0.9)
                {
                    // The height is fixed to 90% and content sizing is switched off, so the
                    // content can no longer grow the window past it.
                    Height = workingArea.Height * 0.9;
                    SizeToContent = SizeToContent.Manual;
                }
                
                // Centrar respecto al propietario
                if (Owner != null && Owner.IsLoaded)
                {
                    // For example, an owner at Left 100 and 1000 wide with a 480-wide dialog gives
                    // Left = 100 + 260 = 360. Without a loaded owner the position is left to the
                    // window's startup settings.
                    Left = Owner.Left + (Owner.ActualWidth - ActualWidth) / 2;
                    Top = Owner.Top + (Owner.ActualHeight - ActualHeight) / 2;
                    
                    // Asegurar que la ventana no se salga de la pantalla
                    if (Left < workingArea.Left)
                        Left = workingArea.Left + 10;
                    // Each edge is moved 10 units inside the work area. The right and bottom
                    // checks run last, so they win when the window is larger than the area.
                    if (Top < workingArea.Top)
                        Top = workingArea.Top + 10;
                    if (Left + ActualWidth > workingArea.Right)
                        Left = workingArea.Right - ActualWidth - 10;
                    if (Top + ActualHeight > workingArea.Bottom)
                        Top = workingArea.Bottom - ActualHeight - 10;
                }
            };
        }
    }
}
