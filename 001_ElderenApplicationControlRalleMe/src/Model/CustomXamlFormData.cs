/*
 * Holds the display settings of a custom XAML form: dialog and heading titles, heading image and
 * its size and colors, instruction and information sections, instruction label and background
 * color. Each value lives in a private field behind a plain property that raises PropertyChanged
 * for data binding. Although the class derives from DependencyObject, none of these values is a
 * dependency property.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace Elderen.ApplicationControl.RalleMex.Model
{
    public class CustomXamlFormData : DependencyObject, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// When no name is passed, CallerMemberName fills in the calling member's name; the setters
        /// below pass names explicitly.
        /// </summary>
        protected virtual void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns false and raises nothing when the new value equals the current one under the
        /// type's default equality comparer; otherwise it stores the value, notifies and returns
        /// true. Example: assigning a Color equal to the stored one returns false.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T newValue, [System.Runtime.CompilerServices.CallerMemberName] String propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, newValue)) return false;
            field = newValue;
            this.NotifyPropertyChanged(propertyName);
            return true;
        }

        private string _dialogBarTitle;
        /// <summary>
        /// Unlike SetProperty, these setters notify on every assignment, even when the value is
        /// unchanged.
        /// </summary>
        public string DialogBarTitle
        {
            get { return this._dialogBarTitle; }
            set
            {
                this._dialogBarTitle = value;
                this.NotifyPropertyChanged("DialogBarTitle");
            }
        }

        private String _headingTitle;
        public String HeadingTitle
        {
            get { return this._headingTitle; }
            set
            {
                this._headingTitle = value;
                this.NotifyPropertyChanged("HeadingTitle");
            }
        }
        
        private ImageSource _headingImageUrl;
        /// <summary>
        /// The converter lets XAML give the image as a string such as a path or URI, which is
        /// turned into an ImageSource.
        /// </summary>
        [System.ComponentModel.TypeConverter(typeof(System.Windows.Media.ImageSourceConverter))]
        public ImageSource HeadingImageUrl
        {
            get { return this._headingImageUrl; }
            set
            {
                this._headingImageUrl = value;
                this.NotifyPropertyChanged("HeadingImageUrl");
            }
        }

        /// <summary>
        /// Color is a struct, so until it is assigned this holds the default Color, with every
        /// channel zero.
        /// </summary>
        private Color _headingTitleBackground;
        public Color HeadingTitleBackground
        {
            get { return this._headingTitleBackground; }
            set
            {
                this._headingTitleBackground = value;
                this.NotifyPropertyChanged("HeadingTitleBackground");
            }
        }

        private Color _headingTitleForeground;
        public Color HeadingTitleForeground
        {
            get { return this._headingTitleForeground; }
            set
            {
                this._headingTitleForeground = value;
                this.NotifyPropertyChanged("HeadingTitleForeground");
            }
        }

        /// <summary>
        /// Stays 0 until it is assigned.
        /// </summary>
        private double _headingImageHeight;
        public double HeadingImageHeight
        {
            get { return this._headingImageHeight; }
            set
            {
                this._headingImageHeight = value;
                this.NotifyPropertyChanged("HeadingImageHeight");
            }
        }

        private Color _headingImageBackground;
        public Color HeadingImageBackground
        {
            get { return this._headingImageBackground; }
            set
            {
                this._headingImageBackground = value;
                this.NotifyPropertyChanged("HeadingImageBackground");
            }
        }

        /// <summary>
        /// Flow-document content, so the instruction can carry formatted text rather than a plain
        /// string.
        /// </summary>
        private System.Windows.Documents.Section _instructionText;
        public System.Windows.Documents.Section InstructionText
        {
            get { return this._instructionText; }
            set
            {
                this._instructionText = value;
                this.NotifyPropertyChanged("InstructionText");
            }
        }

        private System.Windows.Documents.Section _informationText;
        public System.Windows.Documents.Section InformationText
        {
            get { return this._informationText; }
            set
            {
                this._informationText = value;
                this.NotifyPropertyChanged("InformationText");
            }
        }

        private Color _background;
        public Color Background
        {
            get { return this._background; }
            set
            {
                this._background = value;
                this.NotifyPropertyChanged("Background");
            }
        }

        private string _instructionLabel;
        public string InstructionLabel
        {
            get { return this._instructionLabel; }
            set
            {
                this._instructionLabel = value;
                this.NotifyPropertyChanged("InstructionLabel");
            }
        }
    }
}
