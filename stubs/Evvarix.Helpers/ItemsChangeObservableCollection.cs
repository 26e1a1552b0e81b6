// Stands in for the maker's helper library: an ObservableCollection that also reports property
// changes of its items.
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Evvarix.Helpers
{
    /// <summary>
    /// An observable collection that raises <see cref="ItemChanged"/>, with the item as sender, when one
    /// of its items raises PropertyChanged.
    /// </summary>
    public class ItemsChangeObservableCollection<T> : ObservableCollection<T> where T : INotifyPropertyChanged
    {
        #region Events
        /// <summary>
        /// Raised when an item of the collection changes a property; the sender is the item.
        /// </summary>
        public event PropertyChangedEventHandler ItemChanged;
        #endregion

        #region Item hooks
        /// <inheritdoc/>
        protected override void InsertItem(int index, T item)
        {
            Hook(item, true);
            base.InsertItem(index, item);
        }

        /// <inheritdoc/>
        protected override void SetItem(int index, T item)
        {
            Hook(this[index], false);
            Hook(item, true);
            base.SetItem(index, item);
        }

        /// <inheritdoc/>
        protected override void RemoveItem(int index)
        {
            Hook(this[index], false);
            base.RemoveItem(index);
        }

        /// <inheritdoc/>
        protected override void ClearItems()
        {
            foreach (T item in this)
                Hook(item, false);
            base.ClearItems();
        }

        private void Hook(T item, bool on)
        {
            if (item == null)
                return;
            if (on)
                item.PropertyChanged += OnItemPropertyChanged;
            else
                item.PropertyChanged -= OnItemPropertyChanged;
        }

        private void OnItemPropertyChanged(object sender, PropertyChangedEventArgs e) => ItemChanged?.Invoke(sender, e);
        #endregion
    }
}
