using System;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace MultiSportFirmwareReprogrammer.Views
{
  /// <summary>
  /// Tells that an item of a <see cref="NotifyingObservableCollection{T}"/> changed.
  /// </summary>
  public class ItemChangedEventArgs : EventArgs
  {
  }

  /// <summary>
  /// An observable collection that also raises <see cref="ItemChanged"/> when an item it holds
  /// raises PropertyChanged.
  /// </summary>
  /// <typeparam name="T">The type of the items.</typeparam>
  public class NotifyingObservableCollection<T> : ObservableCollection<T> where T : INotifyPropertyChanged
  {
    /// <summary>
    /// Occurs when an item in the collection changes.
    /// </summary>
    public event EventHandler<ItemChangedEventArgs> ItemChanged;

    protected override void InsertItem(int index, T item)
    {
      base.InsertItem(index, item);
      item.PropertyChanged += ItemPropertyChanged;
    }

    protected override void SetItem(int index, T item)
    {
      this[index].PropertyChanged -= ItemPropertyChanged;
      base.SetItem(index, item);
      item.PropertyChanged += ItemPropertyChanged;
    }

    protected override void RemoveItem(int index)
    {
      this[index].PropertyChanged -= ItemPropertyChanged;
      base.RemoveItem(index);
    }

    protected override void ClearItems()
    {
      foreach (var item in this)
      {
        item.PropertyChanged -= ItemPropertyChanged;
      }
      base.ClearItems();
    }

    private void ItemPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      var handler = ItemChanged;
      if (handler != null)
      {
        handler(this, new ItemChangedEventArgs());
      }
    }
  }
}
