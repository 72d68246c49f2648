/*
 * Base for tree nodes hosted by a CertificatesViewModel: each node knows its host and parent, owns
 * a child collection, and tracks expand, select, edit and search-hit state with change
 * notification. Expanding a node expands its ancestors, and a search hit below a node makes that
 * node report a hit too, with notifications relayed up the parent chain. Removing a child from
 * Children makes the owning node's RemoveChild run for that child, so a subclass can drop whatever
 * the child stands for.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using DeployManager.Commands;

namespace DeployManager.ViewModels
{
    public abstract class BaseTreeViewModel : ViewModelBase
    {
        #region fields
        bool _IsExpanded;
        bool _IsSelected;
        bool _IsEditing;
        bool _IsItemFound;
        #endregion

        #region public properties
        public CertificatesViewModel Host { get; private set; }
        public BaseTreeViewModel Parent { get; private set; }

        public ObservableCollection<BaseTreeViewModel> Children { get; private set; }

        public abstract string Name { get; }
        public abstract string ToolTipText { get; }

        public bool IsExpanded
        {
            get { return _IsExpanded; }
            // Propagation runs even when the value is unchanged, so re-expanding an open node
            // still opens any collapsed ancestor. Setting true on a node three levels deep sets
            // true on each ancestor up to the root, and each raises a notification only if it had
            // been collapsed. Collapsing does not propagate.
            set
            {
                if (value != _IsExpanded)
                {
                    _IsExpanded = value;
                    OnPropertyChanged("IsExpanded");
                }

                // Expand all the way up to the root.
                if (_IsExpanded && Parent != null)
                    Parent.IsExpanded = true;
            }
        }

        public bool IsSelected
        {
            get { return _IsSelected; }
            set
            {
                if (value != _IsSelected)
                {
                    _IsSelected = value;
                    OnPropertyChanged("IsSelected");
                }
            }
        }

        public virtual bool IsEditing
        {
            get { return _IsEditing; }
            protected set
            {
                if (_IsEditing != value)
                {
                    _IsEditing = value;
                    OnPropertyChanged("IsEditing");
                }
            }
        }

        public virtual bool IsItemFound
        {
            // Recurses through each child's virtual getter, so a hit at any depth makes every
            // ancestor report true even when its own flag is false.
            get { return _IsItemFound || Children.Any(c => c.IsItemFound); }
            protected set
            {
                if (_IsItemFound != value)
                {
                    _IsItemFound = value;
                    OnPropertyChanged("IsItemFound");
                }
            }
        }

        public abstract bool IsValid { get; }
        #endregion

        #region command-related
        public ICommand New { get; protected set; }
        public ICommand Save { get; protected set; }
        public ICommand Edit { get; protected set; }
        public ICommand Cancel { get; protected set; }
        public ICommand Delete { get; protected set; }

        protected virtual void SaveAction()
        {
            this.IsEditing = false;
        }


        /// <summary>
        /// A node that is not valid is deleted rather than kept; a valid node only leaves edit
        /// mode.
        /// </summary>
        protected virtual void CancelAction()
        {
            if (!IsValid)
                DeleteAction();
            else
                IsEditing = false;
        }

        protected virtual void DeleteAction()
        {
            // Removing from the parent's Children raises the parent's CollectionChanged, whose
            // Remove branch calls the parent's RemoveChild with this node. Requires a non-null
            // Parent.
            Parent.Children.Remove(this);
            IsEditing = false;
        }

        #endregion

        #region protected methods
        protected BaseTreeViewModel(CertificatesViewModel host, BaseTreeViewModel parent)
        {
            Host = host;
            Parent = parent;
            Children = new ObservableCollection<BaseTreeViewModel>();
            // Hooked before any child is added, so every added child gets its PropertyChanged
            // relayed.
            Children.CollectionChanged += Children_CollectionChanged;
        }

        /// <summary>
        /// Called from Children_CollectionChanged for each child removed from a collection, with
        /// that child as the argument.
        /// </summary>
        protected abstract void RemoveChild(object childToRemove);
        #endregion

        #region event handlers
        void Children_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only Add and Remove are handled; Replace, Move and Reset pass through with no
            // RemoveChild call and no subscription.
            if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                foreach (BaseTreeViewModel childVM in e.OldItems)
                {
                    // Removal goes through the child's own Parent rather than this node; a child
                    // with no Parent is removed without any RemoveChild call.
                    if (childVM.Parent!=null)
                    {
                        childVM.Parent.RemoveChild(childVM);
                    }
                }
            }
            if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (BaseTreeViewModel childVM in e.NewItems)
                {
                    childVM.PropertyChanged += new PropertyChangedEventHandler(this.ChildViewModel_PropertyChanged);
                }
            }
        }

        void ChildViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Re-raising on this node lets this node's parent do the same, so one change at a leaf
            // notifies every ancestor up to the root, matching the recursive getter.
            if (e.PropertyName == "IsItemFound")
            {
                OnPropertyChanged("IsItemFound");
            }
        }
        #endregion
    }
}
