/*
 * Extends ObservableCollection with bulk add, remove and replace. Each bulk call changes Items
 * directly, so no per-item events fire. It then raises Count and Item[] property changes and a
 * single Reset collection change, and it does so even when the input is empty.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Supertitle
{
	public class ObservableRangeCollection<T> : ObservableCollection<T>
	{
		public ObservableRangeCollection() : base()
		{
		}
		public ObservableRangeCollection(IEnumerable<T> collection) : base(collection)
		{
		}

		public void AddRange(IEnumerable<T> collection)
		{
			if (collection == null)
			{
				throw new ArgumentNullException("collection");
			}

			foreach (T item in collection)
			{
				// Adding through Items, not Add, keeps the base from raising an event for each
				// item.
				Items.Add(item);
			}

			OnPropertyChanged(new PropertyChangedEventArgs("Count"));
			OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
			OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
		}

		public void RemoveRange(IEnumerable<T> collection)
		{
			if (collection == null)
			{
				throw new ArgumentNullException("collection");
			}

			foreach (T i in collection)
			{
				// Remove drops only the first equal item, and items that are not present are
				// skipped.
				Items.Remove(i);
			}

			OnPropertyChanged(new PropertyChangedEventArgs("Count"));
			OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
			OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
		}

		/// <summary>
		/// Leaves the collection holding exactly this one item.
		/// </summary>
		public void Replace(T item)
		{
			ReplaceRange(new T[] { item });
		}

		/// <summary>
		/// Clears the collection and fills it from the input, so passing an empty sequence leaves
		/// it empty.
		/// </summary>
		public void ReplaceRange(IEnumerable<T> collection)
		{
			if (collection == null)
			{
				throw new ArgumentNullException("collection");
			}

			Items.Clear();
			foreach (T item in collection)
			{
				Items.Add(item);
			}

			OnPropertyChanged(new PropertyChangedEventArgs("Count"));
			OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
			OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
		}
	}
}
