/*
 * Builds a borderless log-gathering window whose single content grid holds the gather options, an
 * optional submission reason, the Go button, a progress display and a status area. The content
 * panel only collects choices and shows state. Pressing Go raises the Go event, and the host reads
 * the option properties and then drives the panel through DisableControls, SetProgress,
 * SetStatusText and HideProgress. Submission stays disabled until EnableDirectSubmission is
 * called. The reason box is enabled only while the submit box is checked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Daybreak.Gooey;
using Dawn.Gooey;
using Brushes = System.Windows.Media.Brushes;

namespace LGLite
{
    /// <summary>
    /// WindowStyle.None removes the system title bar, so the content's caption bar supplies
    /// minimise and close, and OnMouseDrag lets the user move the window.
    /// </summary>
    public class LogGathererWindow : SleekWindow
    {
        /// <summary>
        /// Exposed so the host can subscribe to Go and read or update the panel.
        /// </summary>
        public readonly LogGathererContent MainPanel;

        public LogGathererWindow()
        {
            Title = "Log Gatherer";
            // Blocking resize keeps the fixed layout: the 440-wide content plus its 32 left margin
            // fits inside 504.
            ResizeMode = ResizeMode.CanMinimize;
            WindowStyle = WindowStyle.None;
            Width = 504;
            Height = 504;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = Brushes.Black;

            MainPanel = new LogGathererContent(this);
            Content = MainPanel;
        }

        protected override void OnMouseDrag(MouseEventArgs e)
        {
            // Moves the window with the pointer, standing in for dragging by the absent system
            // title bar.
            DragMove();
        }
    }

    public class LogGathererContent : Grid
    {
        /// <summary>
        /// Selector labels mapped to hours; a label and its hours share one position, because a
        /// dictionary's Keys and Values enumerate in matching order.
        /// </summary>
        private static Dictionary<string, int> TimeChoices = new Dictionary<string, int>
        {
            {"1 hour", 1},
            {"4 hours", 4},
            {"12 hours", 12},
            {"1 day", 24},
            {"3 days", 72},
            {"1 week", 168}
        };

        private readonly SleekCaptionBar _captionBar;
        private readonly Grid _contentGrid;
        private readonly BodyTextBlock _statusText;
        private readonly StackPanel _contentView;
        private readonly SleekTextButton _goButton;
        private readonly DawnComboBox _timeSelector;
        private readonly TextBlock _progressTextBlock;
        private readonly CheckBox _isFullCheckBox;
        private readonly CheckBox _submitLogsCheckBox;
        private readonly CheckBox _collectUnityUnrealLogsCheckbox;
        private readonly TextBox _reasonTextBox;
        private readonly SleekProgressBar _progressBar;

        /// <summary>
        /// Set after the first click into the reason box, so the prompt text is wiped once and
        /// later clicks keep what the user typed.
        /// </summary>
        private bool _reasonCleared;

        public LogGathererContent(LogGathererWindow window)
        {
            _captionBar = new SleekCaptionBar();
            _captionBar.MinimiseClick += (s, a) => { window.WindowState = WindowState.Minimized; };
            _captionBar.CloseClick += (s, a) => { window.Close(); };

            Children.Add(_captionBar);
            Background = new SolidColorBrush(Colours.Black9);

            _contentGrid = new Grid();
            // Both children sit in the same grid cell, so Z index 10 draws the content above the
            // caption bar.
            SetZIndex(_contentGrid, 10);
            _contentGrid.RowDefinitions.Add(new RowDefinition {Height = new GridLength(1, GridUnitType.Star)});

            _contentView = new StackPanel
            {
                Margin = new Thickness(32, 48, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Width = 440
            };
            Grid.SetRow(_contentView, 0);
            _contentGrid.Children.Add(_contentView);

            var logo = new SleekImage(AssetUri("logomark.png"));
            _contentView.Children.Add(logo);

            _contentView.Children.Add(new SleekRule {Margin = new Thickness(0, 24, 0, 24)});

            var title = new TitleTextBlock("Gather Logs")
            {
                Margin = new Thickness(0, 0, 0, 24),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            _contentView.Children.Add(title);

            var optionsPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 0)
            };

            var hoursTextBlock = new TextBlock
            {
                Margin = new Thickness(0, 0, 0, 0),
                Text = "Collect last:",
                Style = Assets.TextBlockStyle(),
                VerticalAlignment = VerticalAlignment.Top
            };
            optionsPanel.Children.Add(hoursTextBlock);

            _timeSelector = new DawnComboBox
            {
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 3, 0, 0)
            };
            _timeSelector.Source = TimeChoices.Keys.ToList();
            // Index 3 selects "1 day", so HoursToRetain starts at 24 before the user changes
            // anything.
            _timeSelector.SelectedIndex = 3;
            HoursToRetain = TimeChoices.Values.ToList()[_timeSelector.SelectedIndex];
            // Re-reads the hours by the same index on every change, keeping HoursToRetain in step
            // with the visible choice.
            _timeSelector.SelectionChanged +=
                (s, a) => { HoursToRetain = TimeChoices.Values.ToList()[_timeSelector.SelectedIndex]; };
            optionsPanel.Children.Add(_timeSelector);

            _isFullCheckBox = new CheckBox
            {
                IsChecked = false,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };

            var fullTextBlock = new TextBlock
            {
                Margin = new Thickness(32, 0, 0, 0),
                Text = "Full logs: ",
                Style = Assets.TextBlockStyle(),
                VerticalAlignment = VerticalAlignment.Top
            };
            optionsPanel.Children.Add(fullTextBlock);
            optionsPanel.Children.Add(_isFullCheckBox);

            // Starts disabled; only EnableDirectSubmission turns it on.
            _submitLogsCheckBox = new CheckBox
            {
                IsChecked = false,
                IsEnabled = false,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // Unchecking disables the reason box but keeps its text, which Reason still returns.
            _submitLogsCheckBox.Checked += (sender, args) => { _reasonTextBox.IsEnabled = true; };
            _submitLogsCheckBox.Unchecked += (sender, args) => { _reasonTextBox.IsEnabled = false; };

            var submitCheckBoxTextBlock = new TextBlock
            {
                Margin = new Thickness(24, 0, 0, 0),
                Text = "Auto submit: ",
                Style = Assets.TextBlockStyle(),
                VerticalAlignment = VerticalAlignment.Top
            };

            optionsPanel.Children.Add(submitCheckBoxTextBlock);
            optionsPanel.Children.Add(_submitLogsCheckBox);

            var unityUnrealSelectPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 12, 0, 0)
            };

            // Engine log collection is on by default.
            _collectUnityUnrealLogsCheckbox = new CheckBox
            {
                IsChecked = true,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };

            var unityUnrealTextBlock = new TextBlock
            {
                Margin = new Thickness(0, 0, 0, 0),
                Text = "Collect logs from Unity and Unreal: ",
                Style = Assets.TextBlockStyle(),
                VerticalAlignment = VerticalAlignment.Top
            };

            var unrealDocumentsTextBlock = new TextBlock
            {
                Margin = new Thickness(0, 6, 0, 0),
                Text = "Note: Unreal projects have to be located in \"Documents\" folder",
                Style = Assets.TextBlockStyle(),
                FontStyle = FontStyles.Italic,
                VerticalAlignment = VerticalAlignment.Top,
                FontSize = 12,
            };
            
            unityUnrealSelectPanel.Children.Add(unityUnrealTextBlock);
            unityUnrealSelectPanel.Children.Add(_collectUnityUnrealLogsCheckbox);

            _contentView.Children.Add(optionsPanel);

            _contentView.Children.Add(unityUnrealSelectPanel);
            _contentView.Children.Add(unrealDocumentsTextBlock);

            // Starts disabled and shows a prompt instead of a reason; if the user never moves into
            // it, Reason returns this prompt or the one EnableDirectSubmission sets.
            _reasonTextBox = new TextBox
            {
                Margin = new Thickness(0, 12, 0, 0),
                Height = 72,
                Width = 440,
                AcceptsReturn = true,
                AcceptsTab = false,
                IsEnabled = false,
                TextWrapping = TextWrapping.Wrap,
                Text = "Automatic logs submission requires Oculus software to be running",
                Style = Assets.TextBoxStyle()
            };
            // Runs when the box gets keyboard focus, by a click or by the keyboard, before anything
            // is typed; a disabled control gets no focus, so clearing can only happen once
            // submission is checked.
            _reasonTextBox.GotKeyboardFocus += (sender, args) =>
            {
                if (!_reasonCleared)
                {
                    _reasonTextBox.Text = "";
                    _reasonCleared = true;
                }
            };
            _contentView.Children.Add(_reasonTextBox);

            _goButton = new SleekTextButton
            {
                Text = "Go",
                Margin = new Thickness(0, 24, 0, 0)
            };
            // Forwards the button click to the host's Go subscribers.
            _goButton.Click += (sender, args) => { Go?.Invoke(this, args); };
            _contentView.Children.Add(_goButton);

            // Hidden, unlike Collapsed, keeps the layout space reserved, so controls below do not
            // shift when progress appears.
            _progressBar = new SleekProgressBar
            {
                Margin = new Thickness(0, 24, 0, 0),
                Visibility = Visibility.Hidden
            };
            _contentView.Children.Add(_progressBar);

            _progressTextBlock = new TextBlock
            {
                Style = Assets.ProgressStatusTextStyle(),
                Visibility = Visibility.Hidden
            };
            _contentView.Children.Add(_progressTextBlock);

            // Selection lets the user copy the zip path or error text; the fixed height with an
            // automatic scrollbar holds long exception text.
            _statusText = new BodyTextBlock
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new Thickness(0, 24, 0, 0),
                IsSelectionEnabled = true,
                Height = 72
            };
            _contentView.Children.Add(_statusText);

            Children.Add(_contentGrid);
        }

        /// <summary>
        /// Raised on each button click; the host stops further clicks by calling DisableControls.
        /// </summary>
        public event EventHandler Go;

        /// <summary>
        /// Hours for the current selection; only the selector's handlers set it.
        /// </summary>
        public int HoursToRetain { get; private set; }

        public static System.Uri AssetUri(string filename)
        {
            // WPF pack URI that resolves a resource compiled into the application assembly.
            return new System.Uri("pack://application:,,,/" + filename);
        }

        public void SetStatusText(string text)
        {
            _statusText.Text = text;
        }

        /// <summary>
        /// Called once a token is available; it enables the submit box and swaps in the reason
        /// prompt.
        /// </summary>
        public void EnableDirectSubmission()
        {
            _submitLogsCheckBox.IsEnabled = true;
            _reasonTextBox.Text =
                "Tell us what happened and what you expected to happen instead, so we can improve future products.";
        }

        public void SetStatusOnDoubleClick(System.Action func)
        {
            // Adds a new handler on every call, so two calls would run both actions on one double
            // click.
            _statusText.MouseDoubleClick += (s, a) => { func(); };
        }

        public void DisableControls()
        {
            // Removing the Go button from the panel, rather than disabling it, means Go can fire
            // only once per window.
            _contentView.Children.Remove(_goButton);
            _isFullCheckBox.IsEnabled = false;
            _submitLogsCheckBox.IsEnabled = false;
            _reasonTextBox.IsEnabled = false;
            _timeSelector.IsEnabled = false;
        }

        public void SetProgress(int done, int total)
        {
            _progressBar.Visibility = Visibility.Visible;
            _progressTextBlock.Visibility = Visibility.Visible;
            // The bar gets a 0 to 1 fraction, while the percent uses integer arithmetic, e.g. 5 of
            // 12 gives 500 / 12 = 41%; total must be non-zero.
            _progressBar.ProgressValue = done / (double) total;
            _progressTextBlock.Text = $"Collecting…{100 * done / total}%";
        }

        public void HideProgress()
        {
            // Removes the elements rather than hiding them, so the status text moves up into the
            // freed space.
            _contentView.Children.Remove(_progressBar);
            _contentView.Children.Remove(_progressTextBlock);
        }

        /// <summary>
        /// IsChecked is a nullable bool; these boxes are only ever set to true or false here, so
        /// Value is read directly.
        /// </summary>
        public bool IsFullLogs => _isFullCheckBox.IsChecked.Value;

        public bool SubmitLogs => _submitLogsCheckBox.IsChecked.Value;

        public bool CollectUnityUnrealLogs => _collectUnityUnrealLogsCheckbox.IsChecked.Value;
        
        public string Reason => _reasonTextBox.Text;
    }
}
