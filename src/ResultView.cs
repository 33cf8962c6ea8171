using System.Windows.Forms;

namespace TorvaRix.DeskTop
{
    /// <summary>
    /// The result box: Publish shows "state · message" and keeps the details for ToggleDetails.
    /// Text set directly has no details, so the toggle leaves it as it is.
    /// </summary>
    sealed class ResultView : TextBox
    {
        string summary, details;
        bool published, showingDetails;
        public override string Text { get { return base.Text; } set { published = false; base.Text = value; } }
        public void Publish(string state, string message, string details)
        {
            summary = state + " · " + message; this.details = details;
            base.Text = summary; published = true; showingDetails = false;
        }
        public void ToggleDetails()
        {
            if (!published) return;
            showingDetails = !showingDetails; base.Text = showingDetails ? details : summary;
        }
    }
}
