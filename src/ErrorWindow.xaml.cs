using System.ComponentModel;
using System.Windows;

namespace Com.Lego.Flipper.Windows
{
    /// <summary>
    ///     Interaction logic for ErrorWindow.xaml
    /// </summary>
    public partial class ErrorWindow : INotifyPropertyChanged
    {
        #region Private fields

        private string _message;
        private string _details;

        #endregion

        #region Public constructors

        /// <summary>
        ///     Initializes a new instance of the <see cref="ErrorWindow" /> class.
        /// </summary>
        public ErrorWindow()
        {
            // The window binds to itself, so Message and Details reach the XAML through
            // PropertyChanged.
            InitializeComponent();
            DataContext = this;
        }

        #endregion

        #region Public properties

        /// <summary>
        ///     Gets the message property. This property contains the error messge.
        /// </summary>
        public string Message
        {
            get { return _message; }
            set
            {
                _message = value;
                // Raised on every set, even when the value is unchanged.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Message"));
            }
        }

        /// <summary>
        ///     Gets the details property. This property contains a detailed error description.
        /// </summary>
        public string Details
        {
            get { return _details; }
            set
            {
                _details = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Details"));
            }
        }

        #endregion

        #region Public events

        /// <summary>
        ///     Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        #endregion
    }
}
