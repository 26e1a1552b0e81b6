/*
 * Holds a rectangle as four integers. Each setter writes its own field and then rebuilds Tag as a
 * System.Drawing.Rectangle from all four current values, so Tag always reflects the latest edit.
 * The constructor copies the incoming rectangle straight into the fields, so Tag stays unset until
 * a setter runs. Setting ErrorText shows a modal error box.
 */
using SyreTra.Properties;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;

namespace SyreTra.UserControls
{
    /// <summary>
    /// Interaction logic for RectEditorControl.xaml
    /// </summary>
    public partial class RectEditorControl : System.Windows.Controls.UserControl, INotifyPropertyChanged
    {
        private String _errorText;
        /// <summary>
        /// Each assignment shows a blocking message box until OK is pressed, even if the text is
        /// the same as before.
        /// </summary>
        public String ErrorText
        {
            get { return _errorText; }
            set
            {
                _errorText = value;
                MessageBox.Show(_errorText, Properties.Resources.Error, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private int _rectLeft;
        public int RectLeft
        {
            get
            {
                return _rectLeft;
            }

            set
            {
                _rectLeft = value;

                // The other three fields are read as they currently stand. With left 5, top 10,
                // width 100 and height 50, Tag becomes Rectangle(5, 10, 100, 50).
                this.Tag = new Rectangle(_rectLeft, _rectTop, _rectWidth, _rectHeight);
            }
        }

        private int _rectTop;
        public int RectTop
        {
            get
            {
                return _rectTop;
            }

            set
            {
                _rectTop = value;

                this.Tag = new Rectangle(_rectLeft, _rectTop, _rectWidth, _rectHeight);
            }
        }

        private int _rectWidth;
        public int RectWidth
        {
            get
            {
                return _rectWidth;
            }

            set
            {
                _rectWidth = value;

                this.Tag = new Rectangle(_rectLeft, _rectTop, _rectWidth, _rectHeight);
            }
        }

        private int _rectHeight;
        public int RectHeight
        {
            get
            {
                return _rectHeight;
            }

            set
            {
                _rectHeight = value;

                this.Tag = new Rectangle(_rectLeft, _rectTop, _rectWidth, _rectHeight);
            }
        }

        /// <summary>
        /// Writes the backing fields rather than the properties, so Tag is not set here. The values
        /// are already in place when InitializeComponent runs.
        /// </summary>
        public RectEditorControl(System.Drawing.Rectangle Rect)
        { 
            _rectLeft = Rect.Left;
            _rectTop = Rect.Top;
            _rectWidth = Rect.Width;
            _rectHeight = Rect.Height;

            InitializeComponent();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// An empty property name tells listeners that all properties may have changed.
        /// </summary>
        protected void RaisePropertyChanged(string propertyName = "")
        {
            // Copies the handler into a local first, so a listener unsubscribing between the null
            // check and the call cannot cause a null invocation.
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
