/*
 * Presents phone items held by a remote provider as a read-only list that fetches its size and
 * contents lazily, page by page. Reading Count starts an asynchronous count request, and reading
 * an index starts a request for the page holding it. Each reply carries the type and path it was
 * asked for, and is dropped if either filter has changed since. Accepted replies store their data,
 * clear IsLoading and raise collection events through the synchronization context captured at
 * construction. Changing a filter empties the cache and raises Reset, so bound views read Count
 * again and the requests start over.
 */
namespace Connect2.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Collections;
    using System.Collections.Specialized;
    using System.ComponentModel;
    using System.Threading;
    using System.Windows;

    using Connect2.Models.Core;
    using Connect2.Models.Protocol;

    /// <summary>
    /// Every mutating member throws NotSupportedException, and Contains and IndexOf report no
    /// match, so consumers can only read by index, read Count and enumerate.
    /// </summary>
    public class VirtualCollectionView : IList<PhoneItemInfo>, IList, INotifyCollectionChanged, INotifyPropertyChanged
    {
        /// <summary>
        /// Captured from the constructing thread; if that thread had none, this is null and replies
        /// raise no collection events at all.
        /// </summary>
        private readonly SynchronizationContext synchronizationContext;

        private bool isLoading;

        private string relativePathFilter;

        /// <summary>
        /// -1 means the count has not been requested yet. LoadCount sets 0 at once, so reads made
        /// while the request runs return 0 and do not send another request.
        /// </summary>
        private int count = -1;

        private readonly IItemInfoProvider provider;

        /// <summary>
        /// Keyed by page index. A key that is present with a null value means the page was
        /// requested but its items have not arrived.
        /// </summary>
        private readonly Dictionary<int, IList<PhoneItemInfo>> pages = new Dictionary<int, IList<PhoneItemInfo>>();

        private BrowseType fileTypeFilter = BrowseType.Image;

        public VirtualCollectionView(IItemInfoProvider provider)
        {
            this.synchronizationContext = SynchronizationContext.Current;
            this.provider = provider;
        }

        #region PROPERTIES

        public bool IsLoading
        {
            get
            {
                return this.isLoading;
            }

            set
            {
                if (this.isLoading != value)
                {
                    this.isLoading = value;
                    this.OnPropertyChanged(new PropertyChangedEventArgs("IsLoading"));
                }
            }
        }

        public BrowseType FileTypeFilter
        {
            get
            {
                return this.fileTypeFilter;
            }

            set
            {
                if (this.fileTypeFilter != value)
                {
                    this.fileTypeFilter = value;
                    this.OnPropertyChanged(new PropertyChangedEventArgs("FileTypeFilter"));
                    // Switching the type also drops the path filter and announces that, so the
                    // requests made after Reset carry no path.
                    this.relativePathFilter = null;
                    this.OnPropertyChanged(new PropertyChangedEventArgs("RelativePathFilter"));
                    this.Reset();
                }
            }
        }

        public string RelativePathFilter
        {
            get
            {
                return this.relativePathFilter;
            }

            set
            {
                // Reset runs only when the string actually differs, so assigning the same path
                // again keeps the cached pages.
                if (string.Compare(this.relativePathFilter, value) != 0)
                {
                    this.relativePathFilter = value;
                    this.OnPropertyChanged(new PropertyChangedEventArgs("RelativePathFilter"));
                    this.Reset();
                }
            }
        }

        #endregion PROPERTIES

        #region IList<PhoneItemInfo>, ICollection<PhoneItemInfo>, IEnumerable<PhoneItemInfo>

        public int Count
        {
            get
            {
                if (count == -1)
                {
                    this.LoadCount();
                }

                return count;
            }
        }

        public PhoneItemInfo this[int index]
        {
            get
            {
                // With a provider Size of 50, index 123 maps to page 2, slot 23.
                var pageIndex = index / provider.Size;
                var itemIndex = index % provider.Size;
                this.LoadPage(pageIndex);
                // The page is still loading, either from this call or from an earlier one.
                if (this.pages[pageIndex] == null)
                {
                    return null;
                }

                // The last page can hold fewer than Size items, so slots past its end read as null
                // rather than throwing.
                if (itemIndex >= this.pages[pageIndex].Count)
                {
                    return null;
                }

                return this.pages[pageIndex][itemIndex];
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        public void Add(PhoneItemInfo value)
        {
            throw new NotSupportedException();
        }

        public bool Contains(PhoneItemInfo value)
        {
            return false;
        }

        public void Clear()
        {
            throw new NotSupportedException();
        }

        public int IndexOf(PhoneItemInfo value)
        {
            return -1;
        }

        public void Insert(int index, PhoneItemInfo value)
        {
            throw new NotSupportedException();
        }

        public bool Remove(PhoneItemInfo value)
        {
            throw new NotSupportedException();
        }

        public void RemoveAt(int index)
        {
            throw new NotSupportedException();
        }

        public void CopyTo(PhoneItemInfo[] array, int index)
        {
            throw new NotSupportedException();
        }

        public IEnumerator<PhoneItemInfo> GetEnumerator()
        {
            // Count is read again on each step, and the indexer requests every page it passes.
            // Slots on pages still in flight are yielded as null.
            for (int i = 0; i < this.Count; i++)
            {
                yield return this[i];
            }
        }

        #endregion IList<PhoneItemInfo>, ICollection<PhoneItemInfo>, IEnumerable<PhoneItemInfo>

        #region IList, ICollection, IEnumerable

        public bool IsReadOnly
        {
            get
            {
                return true;
            }
        }

        public bool IsFixedSize
        {
            get
            {
                return false;
            }
        }

        public object SyncRoot
        {
            get
            {
                return this;
            }
        }

        public bool IsSynchronized
        {
            get
            {
                return false;
            }
        }

        object IList.this[int index]
        {
            get
            {
                return this[index];
            }

            set
            {
                throw new NotSupportedException();
            }
        }

        int IList.Add(object value)
        {
            throw new NotSupportedException();
        }

        bool IList.Contains(object value)
        {
            return this.Contains((PhoneItemInfo)value);
        }

        int IList.IndexOf(object value)
        {
            return this.IndexOf((PhoneItemInfo)value);
        }

        void IList.Insert(int index, object value)
        {
            throw new NotSupportedException();
        }

        void IList.Remove(object value)
        {
            throw new NotSupportedException();
        }

        void ICollection.CopyTo(Array array, int index)
        {
            throw new NotSupportedException();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        #endregion IList, ICollection, IEnumerable

        #region INotifyCollectionChanged

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        /// <summary>
        /// Raised on whatever thread calls it; the reply paths call it through the captured
        /// context.
        /// </summary>
        protected virtual void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (this.CollectionChanged != null)
            {
                this.CollectionChanged(this, e);
            }
        }

        #endregion INotifyCollectionChanged

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, e);
            }
        }

        #endregion INotifyPropertyChanged

        private void LoadCount()
        {
            count = 0;
            IsLoading = true;
            // The callback receives the type and path the request was made with, which are
            // compared with the current filters below.
            provider.GetCountAsync(this.FileTypeFilter, this.relativePathFilter, (type, path, count) =>
            {
                // A filter changed after this request, and Reset has already cleared the count, so
                // storing this stale number would mix results of the old filter into the new one.
                if (type != this.FileTypeFilter || path != this.RelativePathFilter)
                {
                    return;
                }

                // The field is written from the callback's thread. The Reset event that follows
                // makes bound views read Count again and fetch pages for the new size.
                this.count = count;
                this.IsLoading = false;

                // Send runs the handler synchronously on the captured context, so listeners such
                // as bound views get the event on the thread that built this view.
                this.synchronizationContext?.Send(state =>
                {
                    this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                }, null);
            });
        }

        private void LoadPage(int index)
        {
            if (!this.pages.ContainsKey(index))
            {
                // A null entry marks the page as requested, so later reads of the same page do not
                // send a new request. Until the items arrive, the indexer returns null for every
                // slot in that page. The reply stores its page from another thread, hence the lock.
                lock (this.pages)
                {
                    this.pages.Add(index, null);
                }
                IsLoading = true;

                provider.GetItemsAsync(index, this.FileTypeFilter, this.relativePathFilter, (type, path, pageIndex, items) =>
                {
                    // Same stale-reply check as in LoadCount. Since Reset cleared the dictionary,
                    // storing these items would put old-filter data under a page key that no
                    // longer exists.
                    if (type != this.FileTypeFilter || path != this.RelativePathFilter)
                    {
                        return;
                    }

                    lock (this.pages)
                    {
                        // The indexer form is used here, not Add. This overwrites the null marker,
                        // and it also works when Reset removed the key in the meantime.
                        this.pages[pageIndex] = items;
                    }
                    this.IsLoading = false;

                    this.synchronizationContext?.Send(state =>
                    {
                        // Each item is announced with its absolute index, so page 2 with Size 50
                        // starts at index 100. Count already holds these slots (read as null until
                        // now), so each is a replacement, not an addition.
                        var startingIndex = pageIndex * provider.Size;
                        for (int i = 0; i < items.Count; i++)
                        {
                            this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, items[i], null, startingIndex + i));
                        }
                    }, null);
                });
            }
        }

        private void Reset()
        {
            // -1 makes the next read of Count send a new count request.
            this.count = -1;
            lock (this.pages)
            {
                // Emptying the dictionary drops every page, including null markers of requests
                // still in flight, so each page is requested again on its next read.
                this.pages.Clear();
            }
            // Raised directly on the calling thread, unlike the events raised by replies, so
            // filters should be changed from the thread the listeners expect.
            this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
