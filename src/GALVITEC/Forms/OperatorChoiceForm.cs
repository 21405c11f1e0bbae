/*
 * Builds a two-button question dialog: the constructor fills in the caption, message and button
 * captions, then sizes the window once around the message. CalculateFormSizes runs after
 * InitializeComponent has laid out the designer controls, so it reads the label and button sizes
 * they auto-sized to. The buttons close the dialog with Yes and No, and the Load handler calls
 * CenterOwnerOrParent.
 */
#region Using Directives

using System;
using System.Windows.Forms;
using GALVITEC;

#endregion

namespace GALVITEC.Forms
{
    internal partial class OperatorChoiceForm : Form
    {
        private const int TxtToButtonSpacing = 16;
        private const int ButtonToFrameSpacing = 12;
        private int _frmHeight;
        private int _frmWidth;

        /// <summary>
        /// The texts must be set before CalculateFormSizes, because the label and buttons auto-size
        /// to their text and the layout reads those sizes.
        /// </summary>
        public OperatorChoiceForm(string displayString, string labelText, string button1Text, string button2Text)
        {
            InitializeComponent();
            Text = displayString;
            label1.Text = labelText;
            button1.Text = button1Text;
            button2.Text = button2Text;
            CalculateFormSizes();
        }

        private void OperatorChoiceForm_Load(object sender, EventArgs e)
        {
            this.CenterOwnerOrParent();
        }

        private void CalculateFormSizes()
        {
            var maxFormWidth = SystemInformation.PrimaryMonitorSize.Width/2;
            var maxFormHeight = SystemInformation.PrimaryMonitorSize.Height*3/4;
            // The gap between the window bounds and the on-screen client area is the border and
            // caption size; adding it back lets the client area fit the content.
            var clientRectangleBounds = RectangleToScreen(ClientRectangle);
            var overallRectangleBounds = Bounds;
            var nonClientWidth = overallRectangleBounds.Width - clientRectangleBounds.Width;
            var nonClientHeight = overallRectangleBounds.Height - clientRectangleBounds.Height;

            //make buttons fixed, same height
            var buttonHeight = Math.Max(button1.Height, button2.Height);
            button1.AutoSize = false;
            button2.AutoSize = false;
            button1.Height = buttonHeight;
            button2.Height = buttonHeight;

            //center label
            label1.Left = ClientSize.Width/2 - label1.Width/2;

            // calculate height and width
            _frmWidth = 2*label1.Location.X + label1.Width + nonClientWidth;
            // The minimum is applied before the half-screen cap, so on a very narrow monitor the
            // cap wins.
            if (_frmWidth < MinimumSize.Width) _frmWidth = MinimumSize.Width;
            if (maxFormWidth < _frmWidth) _frmWidth = maxFormWidth;
            // With the designer sizes the content needs 9 + 13 + 16 + 12 + 23 = 73 pixels plus the
            // borders, which the 110-pixel minimum may then raise.
            _frmHeight = label1.Location.Y + label1.Height + TxtToButtonSpacing +
                         ButtonToFrameSpacing + buttonHeight + nonClientHeight;
            if (_frmHeight < MinimumSize.Height) _frmHeight = MinimumSize.Height;
            if (maxFormHeight < _frmHeight) _frmHeight = maxFormHeight;
            Size = new System.Drawing.Size(_frmWidth, _frmHeight);

            //center buttons
            button1.Location =
                new System.Drawing.Point(ClientSize.Width/4 - button1.Width/2,
                    ClientRectangle.Height - ButtonToFrameSpacing - buttonHeight);
            // Buttons sit at the quarter and three-quarter points of the final client width. With
            // 294 pixels and 76-pixel buttons: 294/4 - 38 = 35 and 294/4*3 - 38 = 181, which are
            // the designer positions. Both buttons end 12 pixels above the bottom edge.
            button2.Location =
                new System.Drawing.Point(ClientSize.Width/4*3 - button2.Width/2,
                    ClientRectangle.Height - ButtonToFrameSpacing - buttonHeight);
        }
    }
}
