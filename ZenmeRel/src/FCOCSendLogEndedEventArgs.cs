/*
 * Outcome of a log upload: whether it succeeded, plus message text and a caption, as passed in.
 */
namespace ZenmeRel
{
    public class FCOCSendLogEndedEventArgs : EventArgs
    {
        public bool Succeeded { get; set; }

        public string Text { get; set; }

        public string Caption { get; set; }

        public FCOCSendLogEndedEventArgs(bool isSucceeded, string szText, string szCaption)
        {
            this.Succeeded = isSucceeded;
            this.Text = szText;
            this.Caption = szCaption;
        }
    }
}
