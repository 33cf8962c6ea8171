using System.Windows.Forms;

namespace TorvaRix.DeskTop
{
    /// <summary>
    /// The result box: Publish shows "state · message", or the details while the toggle says details.
    /// The toggle flips on every call, as the form's result row does; text set directly stays as it is.
    /// </summary>
    sealed class ResultView : TextBox
    {
        string summary, details;
        bool published, showingDetails;
        public override string Text { get { return base.Text; } set { published = false; base.Text = value; } }
        public void Publish(string state, string message, string details)
        {
            summary = state + " · " + message; this.details = details;
            base.Text = showingDetails ? details : summary; published = true;
        }
        public void ToggleDetails()
        {
            showingDetails = !showingDetails;
            if (published) base.Text = showingDetails ? details : summary;
        }
    }
}
