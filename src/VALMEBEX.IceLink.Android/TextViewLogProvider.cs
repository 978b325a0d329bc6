/*
 * Shows log lines in a TextView. Each line is appended on the UI thread, and the view is then
 * scrolled so the newest line stays visible. The level defaults to Trace.
 */
using Android.App;
using Android.Views;
using Android.Widget;

namespace VALMEBEX.IceLink.Android
{
    /// <summary>
    /// A log provider that writes to a <c>TextView</c>.
    /// </summary>
    public class TextViewLogProvider : LogProvider
    {
        private Activity _activity;
        private TextView _textView;

        public TextViewLogProvider(Activity activity, TextView textView)
            : this(activity, textView, LogLevel.Trace)
        {}

        public TextViewLogProvider(Activity activity, TextView textView, LogLevel level)
        {
            _activity = activity;
            _textView = textView;
            Level = level;
        }

        public void WriteLine(string text)
        {
            // TextView may only be changed on the UI thread, so logging from any thread goes
            // through the Activity.
            _activity.RunOnUiThread(() =>
            {
                _textView.Text = _textView.Text + text + "\n";
                // Posted behind the text update, so that Layout reflects the new line count when
                // the scroll is measured.
                _textView.Post(() =>
                {
                    // Layout is null before the view is first laid out, and scrolling is then
                    // skipped.
                    var layout = _textView.Layout;
                    if (layout != null)
                    {
                        // Bottom of the text minus the view height: text 800 pixels tall in a
                        // 500-pixel view scrolls to 300, while shorter text scrolls back to 0.
                        var scrollAmount = layout.GetLineTop(_textView.LineCount) - _textView.Height;
                        // if scrollAmount > 0, that means there is information that needs to be scrolled
                        if (scrollAmount > 0)
                        {
                            _textView.ScrollTo(0, scrollAmount);
                        }
                        else
                        {
                            _textView.ScrollTo(0, 0);
                        }
                    }
                });
            });
        }

        protected override void DoLog(LogEvent logEvent)
        {
            WriteLine(GenerateLogLine(logEvent));
        }
    }
}
