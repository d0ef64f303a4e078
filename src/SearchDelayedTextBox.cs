using System;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace SolneNia
{
    /// <summary>
    /// A text box that shows its place holder while it is empty and unfocused, and raises InputFinished when
    /// typing has paused briefly.
    /// </summary>
    public class SearchDelayedTextBox : TextBox
    {
        private readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        private bool showingPlaceHolder;

        public SearchDelayedTextBox()
        {
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                InputFinished?.Invoke(this, EventArgs.Empty);
            };
            Loaded += (s, e) => ShowPlaceHolder();
        }

        public event EventHandler InputFinished;

        public string PlaceHolder { get; set; } = "搜索...";

        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnGotKeyboardFocus(e);
            if (!showingPlaceHolder) return;
            showingPlaceHolder = false;
            ClearValue(ForegroundProperty);
            Text = "";
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnLostKeyboardFocus(e);
            ShowPlaceHolder();
        }

        /// <summary>Typing restarts the pause; the place holder itself is no input.</summary>
        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            if (showingPlaceHolder) return;
            timer.Stop();
            timer.Start();
        }

        private void ShowPlaceHolder()
        {
            if (!string.IsNullOrEmpty(Text) || IsKeyboardFocused) return;
            showingPlaceHolder = true;
            Foreground = Brushes.Gray;
            Text = PlaceHolder;
        }
    }
}
