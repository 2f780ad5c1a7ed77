/*
 * Exposes a read-only list whose items load page by page from an IItemInfoProvider. Reading Count
 * asks for the total, and reading an index asks for its page; both return at once, and the reply
 * later fills the value and raises a Reset collection change so bound views read again. A count of
 * -1 or a missing page key means not yet requested, while a null page means requested but not yet
 * arrived. Changing either filter clears the total and the pages and raises Reset, and replies for
 * filters that have changed since are dropped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Threading;
using System.ComponentModel;
using Connect2.Models.Core;
using Connect2.Models.Protocol;

namespace Connect2.ViewModels
{
    public class VirtualCollectionView : IList<PhoneItemInfo>, IList, INotifyCollectionChanged, INotifyPropertyChanged
    {
        /// <summary>
        /// Captured at construction and used by replies to raise CollectionChanged; construct this
        /// on a thread that has a context, because replies call Send on it.
        /// </summary>
        readonly SynchronizationContext synchronizationContext;
        readonly IItemInfoProvider provider;

        /// <summary>
        /// -1 means the total is unknown; LoadCount sets 0 while the request is pending, so Count
        /// does not ask again.
        /// </summary>
        int count = -1;
        bool isLoading;
        BrowseType fileTypeFilter = BrowseType.Image;
        string relativePathFilter;
        /// <summary>
        /// Page number to its items; a null value is the placeholder for a page that has been
        /// requested.
        /// </summary>
        readonly Dictionary<int, IList<PhoneItemInfo>> pages = new Dictionary<int, IList<PhoneItemInfo>>();

        public VirtualCollectionView(IItemInfoProvider provider)
        {
            this.synchronizationContext = SynchronizationContext.Current;
            this.provider = provider;
        }

        public bool IsLoading
        {
            get
            {
                return isLoading;
            }
            set
            {
                if (isLoading != value)
                {
                    isLoading = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("IsLoading"));
                }
            }
        }

        public BrowseType FileTypeFilter
        {
            get
            {
                return fileTypeFilter;
            }
            set
            {
                if (fileTypeFilter != value)
                {
                    fileTypeFilter = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("FileTypeFilter"));
                    // Reset follows the notification, so the new filter is already readable when
                    // the cache is cleared.
                    Reset();
                }
            }
        }

        public string RelativePathFilter
        {
            get
            {
                return relativePathFilter;
            }
            set
            {
                // string.Compare accepts null, so moving between null and a path also resets.
                if (string.Compare(relativePathFilter, value) != 0)
                {
                    relativePathFilter = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("RelativePathFilter"));
                    Reset();
                }
            }
        }

        public int Count
        {
            get
            {
                // The first read starts the request and returns 0 unless the provider answers at
                // once; the reply then sets the real total.
                if (this.count == -1)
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
                // Example with Size 25: index 53 falls in page 2 at position 3.
                var pageIndex = index / provider.Size;
                var itemIndex = index % provider.Size;

                LoadPage(pageIndex);

                // The page is still loading, so the item shows as null until the Reset from its
                // reply makes views read it again.
                if (pages[pageIndex] == null)
                {
                    return null;
                }

                // this is for folder item, sometimes we just delete or move one item so we need this
                if (itemIndex >= pages[pageIndex].Count)
                {
                    return null;
                }

                return pages[pageIndex][itemIndex];
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public void Add(PhoneItemInfo value)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Reports no match without searching the loaded pages; IndexOf likewise always gives -1.
        /// </summary>
        public bool Contains(PhoneItemInfo value)
        {
            return false;
        }

        public void Clear()
        {
            throw new NotImplementedException();
        }

        public int IndexOf(PhoneItemInfo value)
        {
            return -1;
        }

        public void Insert(int index, PhoneItemInfo value)
        {
            throw new NotImplementedException();
        }

        public bool Remove(PhoneItemInfo value)
        {
            throw new NotImplementedException();
        }

        public void RemoveAt(int index)
        {
            throw new NotImplementedException();
        }

        public void CopyTo(PhoneItemInfo[] array, int index)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Reading each index requests every page in turn, and items whose pages have not arrived
        /// come back as null.
        /// </summary>
        public IEnumerator<PhoneItemInfo> GetEnumerator()
        {
            for (int i = 0; i < this.Count; i++)
            {
                yield return this[i];
            }
        }

        /// <summary>
        /// Read-only, and most mutators throw NotImplementedException.
        /// </summary>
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
                throw new NotImplementedException();
            }
        }

        int IList.Add(object value)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The cast throws InvalidCastException for a value that is not a PhoneItemInfo.
        /// </summary>
        bool IList.Contains(object value)
        {
            return Contains((PhoneItemInfo)value);
        }

        int IList.IndexOf(object value)
        {
            return IndexOf((PhoneItemInfo)value);
        }

        void IList.Insert(int index, object value)
        {
            throw new NotImplementedException();
        }

        void IList.Remove(object value)
        {
            throw new NotImplementedException();
        }

        void ICollection.CopyTo(Array array, int index)
        {
            throw new NotImplementedException();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        public event NotifyCollectionChangedEventHandler CollectionChanged;
        protected virtual void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (CollectionChanged != null)
            {
                CollectionChanged(this, e);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }

        /// <summary>
        /// Sets count to 0 before asking, so reads of Count while the request is pending neither
        /// return -1 nor start another request.
        /// </summary>
        private void LoadCount()
        {
            count = 0;
            IsLoading = true;
            // A reply for filters that have changed since the request is dropped.
            var type = this.FileTypeFilter;
            var path = this.relativePathFilter;

            // The lambda parameter hides the field, so the field is written as this.count.
            provider.GetCountAsync(type, path, count =>
                {
                    if (type != this.FileTypeFilter || path != this.relativePathFilter)
                    {
                        return;
                    }
                    // A dropped reply leaves IsLoading true; the reply for the current filters
                    // clears it.
                    this.count = count;
                    IsLoading = false;

                    // Send runs the Reset on the captured context's thread and blocks the caller
                    // until the handlers have finished.
                    synchronizationContext.Send(state =>
                        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset)), null);
                });
        }

        private void LoadPage(int index)
        {
            // Only the first read of a page starts a request; later reads find the key,
            // placeholder or not.
            if (!this.pages.ContainsKey(index))
            {
                // The null placeholder marks the page as requested, so it is fetched once even if
                // many indexes in it are read before the reply.
                // The reply stores its page from another thread, hence the lock.
                lock (this.pages)
                {
                    this.pages.Add(index, null);
                }
                // IsLoading is shared by all requests, so with several pages pending it goes false
                // on the first reply that arrives.
                IsLoading = true;
                var type = this.FileTypeFilter;
                var path = this.relativePathFilter;

                provider.GetItemsAsync(index, type, path, (pageIndex, items) =>
                    {
                        if (type != this.FileTypeFilter || path != this.relativePathFilter)
                        {
                            return;
                        }
                        lock (this.pages)
                        {
                            // Stored under the page number the provider reports back, replacing
                            // the null placeholder.
                            pages[pageIndex] = items;
                        }
                        IsLoading = false;

                        synchronizationContext.Send(state =>
                            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset)), null);
                    });
            }
        }

        private void Reset()
        {
            // -1 makes the next Count read request the total again, and the empty cache makes
            // every page request again.
            this.count = -1;
            lock (this.pages)
            {
                this.pages.Clear();
            }
            // Raised directly on the caller's thread, unlike the replies, which go through the
            // captured context.
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
