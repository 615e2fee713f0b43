/*
 * Picks a brush from an approval status. The bindable ApprovalStatus property drives a change
 * callback that chooses among the approved, denied and pending brushes, and publishes the choice
 * through CurrentBrush and PropertyChanged. DefaultBrush covers a null status, an unlisted status
 * and any status whose own brush is unset. The four brush properties raise no notifications, so
 * edits to them show only after the next status change.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using Elderen.Data.Contracts.Agent.Approval;

namespace Elderen.ApplicationControl.RalleMex.Helper
{
    public class ApprovalStatusBrushProvider : DependencyObject, INotifyPropertyChanged
    {
        private Brush _currentBrush;

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public Brush ApprovedBrush
        {
            get; set;
        }

        public Brush DeniedBrush
        {
            get; set;
        }

        public Brush PendingBrush
        {
            get; set;
        }

        public Brush DefaultBrush
        {
            get; set;
        }

        /// <summary>
        /// Before the first status change the field is null, and the getter falls back to whatever
        /// DefaultBrush is at that moment.
        /// </summary>
        public Brush CurrentBrush
        {
            get
            {
                return _currentBrush ?? DefaultBrush;
            }

            protected set
            {
                // Compares by reference, so assigning the brush already held raises no
                // notification.
                if (_currentBrush == value) { return; }

                _currentBrush = value;

                NotifyPropertyChanged("CurrentBrush");
            }
        }

        /// <summary>
        /// The change callback fires only when the effective value differs, so setting the same
        /// status twice does not re-evaluate the brushes.
        /// </summary>
        public static readonly DependencyProperty ApprovalStatusProperty =
            DependencyProperty.Register("ApprovalStatus", typeof(ApprovalRequestStatusEnum?), typeof(ApprovalStatusBrushProvider), new PropertyMetadata(null, OnApprovalStatusPropertyChanged));

        public ApprovalRequestStatusEnum? ApprovalStatus
        {
            get { return (ApprovalRequestStatusEnum?)GetValue(ApprovalStatusProperty); }
            set { SetValue(ApprovalStatusProperty, value); }
        }

        private static void OnApprovalStatusPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ((ApprovalStatusBrushProvider)sender).OnApprovalStatusPropertyChanged((ApprovalRequestStatusEnum?)e.OldValue);
        }

        /// <summary>
        /// Virtual so a subclass can map statuses its own way. Example: status Approved with
        /// ApprovedBrush unset gives DefaultBrush, and status Pending with PendingBrush set gives
        /// PendingBrush.
        /// </summary>
        protected virtual void OnApprovalStatusPropertyChanged(ApprovalRequestStatusEnum? oldValue)
        {
            // A null status, which is also the initial value, selects DefaultBrush directly.
            if (ApprovalStatus == null)
            {
                CurrentBrush = DefaultBrush;
                return;
            }

            switch (ApprovalStatus.Value)
            {
                case ApprovalRequestStatusEnum.Pending:
                    CurrentBrush = PendingBrush ?? DefaultBrush;
                    break;
                case ApprovalRequestStatusEnum.Approved:
                    CurrentBrush = ApprovedBrush ?? DefaultBrush;
                    break;
                case ApprovalRequestStatusEnum.Denied:
                    CurrentBrush = DeniedBrush ?? DefaultBrush;
                    break;
                default:
                    CurrentBrush = DefaultBrush;
                    break;
            }

        }

    }
}
