/*
 * Backs a view for choosing a Windows account and managing local and global groups through
 * UsersAndGroupsWrapper. RefreshCommonAccountNames rebuilds CommonPrincipals in a fixed order: app
 * pool identities, built-in service accounts, the current user, then users, local groups and
 * global groups, each group of entries sorted by name. Users is the non-group subset of that list.
 * Changing SelectedPrincipal reloads SelectedGroupUsers, and the Can* flags are recomputed from
 * the text inputs, so the create and add actions run only while their flag is true. Each operation
 * reports success or an exception message through PrincipalStatusMessage, which a timer clears 3.5
 * seconds later.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Mime;
using System.Windows;
using System.Windows.Input;
using System.Security.Principal;
using System.Windows.Threading;
using DeployManager.Commands;
using DeployManager.Helpers;
using Cyvoto.CertManager;
using static Cyvoto.CertManager.UsersAndGroupsInterop;

namespace DeployManager.ViewModels
{
	public class PrincipalViewModel : ViewModelBase
	{
		#region Backing Fields
		private string _serverName;
		private string _principalStatusMessage;
		private DispatcherTimer _eraseStatusMessageTimer;

		private bool _canCreateGroups;
		private string _groupToCreate;

		private bool _canAddUserToGroup;
		private string _selectedUserToAdd;

		private Principal _selectedPrincipal;

		private string _selectedCreateGroupItem;

		#endregion
	
		public PrincipalViewModel()
		{
			// The timer is bound to the application's dispatcher, so EraseCallback raises its
			// change notification on the UI thread. This requires Application.Current to exist
			// when the view model is built.
			_eraseStatusMessageTimer = new DispatcherTimer(TimeSpan.FromSeconds(3.5), DispatcherPriority.Background, EraseCallback, Application.Current.Dispatcher);

			CommonPrincipals = new ObservableCollection<Principal>();
			Users = new ObservableCollection<Principal>();
			SelectedGroupUsers = new ObservableCollection<string>();
			CreatePrincipalOptions = new ObservableCollection<string>();

			Refresh = new DelegateCommand(() => RefreshCommonAccountNames());
			CreateGroup = new DelegateCommand(() => CreateGroupAction());
			AddUserToGroup = new DelegateCommand(() => AddUserToGroupAction());
			RemoveUserFromGroup = new DelegateCommand<string>(s => RemoveUserFromGroupAction(s));
			Ok = new DelegateCommand(() => { });
			Cancel = new DelegateCommand(() => { });

			// Order matters: index 0 means local and index 1 means global, and creating a group
			// compares the selection against index 1.
			CreatePrincipalOptions.AddRange(new[] { "Create local group", "Create global group" });
			// Defaults to the local option, so CreateGroupAction creates a local group unless the
			// selection changes.
			SelectedCreateGroupItem = CreatePrincipalOptions[0];

			RefreshCommonAccountNames();
			// The first entry is an app pool identity or, when there are none, Local Service.
			// Neither is a group, so SelectedGroupUsers starts empty.
			SelectedPrincipal = CommonPrincipals.FirstOrDefault();
		}

		private void RefreshCommonAccountNames()
		{
			// Clearing first makes a repeated refresh replace the entries rather than append to
			// them.
			CommonPrincipals.Clear();

			// This call is outside the try block, so an exception here leaves the method and, when
			// called from the constructor, the constructor too.
			var appPoolAccounts = IIS7UtilWrapper.GetAppPoolsIdentities();
			var appPoolPrincipals = appPoolAccounts.Select(app => new Principal(PrincipalCategory.ManagedUser,@"IIS AppPool\" + app));
			CommonPrincipals.AddRange(appPoolPrincipals);

			CommonPrincipals.Add(new Principal(PrincipalCategory.BuiltinUser, @"NT AUTHORITY\Local Service"));
			CommonPrincipals.Add(new Principal(PrincipalCategory.BuiltinUser, @"NT AUTHORITY\Localsystem"));
			CommonPrincipals.Add(new Principal(PrincipalCategory.BuiltinUser, @"NT AUTHORITY\Network Service"));
			CommonPrincipals.Add(new Principal(PrincipalCategory.User, WindowsIdentity.GetCurrent().Name));

			// If any lookup throws, CommonPrincipals stays partly filled, Users keeps its previous
			// contents, and the message is shown instead.
			try
			{
				var users = UsersAndGroupsWrapper.GetAllUsers(null);
				if (users != null)
				{
					CommonPrincipals.AddRange(
						users.Select(u => new Principal(PrincipalCategory.User, u.name, u.comment)).OrderBy(c => c.Name)
					);
				}
				
				// false selects local groups and true selects global ones, matching the LocalGroup
				// and GlobalGroup categories given to each below.
				var localGroups = UsersAndGroupsWrapper.GetAllGroups(false, _serverName);
				if(localGroups != null && localGroups.Length > 0)
				{
					CommonPrincipals.AddRange(
						localGroups.Select(g => new Principal(PrincipalCategory.LocalGroup, g.name, g.comment)).OrderBy(c => c.Name)
					);
				}

				var globalGroups = UsersAndGroupsWrapper.GetAllGroups(true, _serverName);
				if(globalGroups != null && globalGroups.Length > 0)
				{
					CommonPrincipals.AddRange(
						globalGroups.Select(g => new Principal(PrincipalCategory.GlobalGroup, g.name, g.comment)).OrderBy(c => c.Name)
					);
				}

				// Users also holds the built-in accounts, app pool identities and the current
				// user, because the query keeps every non-group category.
				Users.Clear();
				Users.AddRange(from c in CommonPrincipals
				               where c.Category == PrincipalCategory.BuiltinUser || c.Category == PrincipalCategory.User || c.Category == PrincipalCategory.ManagedUser
				               select c);
			}
			catch (Exception exc)
			{
				PrincipalStatusMessage = exc.Message;
			}
		}



		#region Properties

		#region Common Properties

		public bool IsGlobal { get; set; }

		#endregion


		#region Principal Status Message


		public string PrincipalStatusMessage
		{
			get { return _principalStatusMessage; }
			set
			{
				_principalStatusMessage = value;
				OnPropertyChanged("PrincipalStatusMessage");
				StartEraseTimer();
			}
		}

		private void StartEraseTimer()
		{
			// A non-empty message starts the timer and an empty one stops it, so clearing the
			// message through the property cancels a pending erase.
			if (!string.IsNullOrEmpty(PrincipalStatusMessage)) _eraseStatusMessageTimer.Start();
			else _eraseStatusMessageTimer.Stop();
		}


		/// <summary>
		/// Stopping the timer makes each message erase only once. The backing field is written
		/// directly so that the empty value does not pass through StartEraseTimer again.
		/// </summary>
		private void EraseCallback(object sender, EventArgs e)
		{
			_eraseStatusMessageTimer.Stop();
			_principalStatusMessage = string.Empty;
			OnPropertyChanged("PrincipalStatusMessage");
		}
		#endregion


		#region Create Groups




		public ObservableCollection<Principal> CommonPrincipals { get; private set; }
		public ObservableCollection<Principal> Users { get; private set; }
		public ObservableCollection<String> SelectedGroupUsers { get; private set; }
		public ObservableCollection<string> CreatePrincipalOptions { get; private set; }
		/* check if the Create Group button should be enabled */
		public bool CanCreateGroups
		{
			get { return _canCreateGroups; }
			set
			{
				_canCreateGroups = value;
				OnPropertyChanged("CanCreateGroups");
			}
		}

		public string GroupToCreate
		{
			get { return _groupToCreate; }
			set
			{
				_groupToCreate = value;
				// Runs before the notification, so CanCreateGroups is already updated when
				// listeners see the new name.
				GroupToCreateChanged();
				OnPropertyChanged("GroupToCreate");
			}
		}


		private void GroupToCreateChanged()
		{
			if (string.IsNullOrEmpty(GroupToCreate))
			{
				CanCreateGroups = false;
				return;
			}

			// The trimmed name is compared case-insensitively against every known principal, users
			// included. For example, " Admins " is rejected when "admins" already exists.
			var found = CommonPrincipals.Where(c => string.Compare(c.Name, GroupToCreate.Trim(), true) == 0).FirstOrDefault();
			if (found != null)
			{
				CanCreateGroups = false;
				return;
			}

			CanCreateGroups = true;
		}



		#endregion


		#region Add user to a group 

		/* check if the Add User button should be enabled */
		public bool CanAddUserToGroup
		{
			get { return _canAddUserToGroup; }
			set
			{
				_canAddUserToGroup = value;
				OnPropertyChanged("CanAddUserToGroup");
			}
		}

		public string SelectedUserToAdd
		{
			get { return _selectedUserToAdd; }
			set
			{
				_selectedUserToAdd = value;
				SelectedUserToAddChanged();
				OnPropertyChanged("SelectedUserToAdd");
			}
		}

		private void SelectedUserToAddChanged()
		{
			Update_CanAddUserToGroup();
		}

		public Principal SelectedPrincipal
		{
			get { return _selectedPrincipal; }
			set
			{
				_selectedPrincipal = value;
				SelectedPrincipalChanged();
				OnPropertyChanged("SelectedPrincipal");
			}
		}

		/// <summary>
		/// Selects the entry whose name matches case-insensitively. An empty name or no match keeps
		/// the current selection.
		/// </summary>
		public void SetInitialPrincipal(string username)
		{
			if (string.IsNullOrEmpty(username)) return;

			var principal = CommonPrincipals.Where(x => string.Compare(x.Name, username, true) == 0).FirstOrDefault();
			if (principal == null) return;

			SelectedPrincipal = principal;
		}

		private void SelectedPrincipalChanged()
		{
			// Clearing first means a non-group selection or a failed member lookup leaves the list
			// empty.
			SelectedGroupUsers.Clear();

			if (SelectedPrincipal != null)
			{
				try
				{
					if (SelectedPrincipal.Category == PrincipalCategory.LocalGroup || SelectedPrincipal.Category == PrincipalCategory.GlobalGroup)
					{
						// The first argument requests the global lookup for global groups, and
						// null is passed for the server.
						var groupUsers = UsersAndGroupsWrapper.GetUsersInGroup(SelectedPrincipal.Category == PrincipalCategory.GlobalGroup, null, SelectedPrincipal.Name);
						if (groupUsers != null)
						{
							SelectedGroupUsers.AddRange(groupUsers);
						}
					}
				}
				catch (Exception exc)
				{
					PrincipalStatusMessage = exc.Message;
				}
			}

			// Also runs when the selection becomes null, so the add flag always follows the
			// selection.
			Update_CanAddUserToGroup();
		}

		/// <summary>
		/// Adding is allowed only when a name is typed, a group is selected, the trimmed name is
		/// not already a member, and the name is not a known group, all compared
		/// case-insensitively. For example, with group Admins containing "bob", typing " BOB "
		/// disables adding.
		/// </summary>
		private void Update_CanAddUserToGroup()
		{
			if (string.IsNullOrEmpty(SelectedUserToAdd) || SelectedPrincipal == null)
			{
				CanAddUserToGroup = false;
				return;
			}

			if (SelectedPrincipal.Category != PrincipalCategory.GlobalGroup && SelectedPrincipal.Category != PrincipalCategory.LocalGroup)
			{
				CanAddUserToGroup = false;
				return;
			}

			var trimmed = SelectedUserToAdd.Trim();
			var groupUserAlreadyBelongsToGroup = SelectedGroupUsers.Where(c => string.Compare(c, trimmed, true) == 0).FirstOrDefault();
			if (groupUserAlreadyBelongsToGroup != null)
			{
				CanAddUserToGroup = false;
				return;
			}

			var foundMemberGroup =
				CommonPrincipals.Where(
					c =>
						string.Compare(c.Name, trimmed, true) == 0 &&
						(c.Category == PrincipalCategory.LocalGroup || c.Category == PrincipalCategory.GlobalGroup)).FirstOrDefault();

			if (foundMemberGroup != null)
			{
				CanAddUserToGroup = false;
				return;
			}

			CanAddUserToGroup = true;
		}

		public string SelectedCreateGroupItem
		{
			get { return _selectedCreateGroupItem; }
			set
			{
				_selectedCreateGroupItem = value;
				OnPropertyChanged("SelectedCreateGroupItem");
			}
		}

		#endregion
		#endregion

		#region Commands
		public ICommand Refresh { get; private set; }
		public ICommand CreateGroup { get; private set; }
		public ICommand AddUserToGroup { get; private set; }
		public ICommand RemoveUserFromGroup { get; private set; }
		public ICommand Ok { get; private set; }
		public ICommand Cancel { get; private set; }
		#endregion

		private void CreateGroupAction()
		{
			if (!CanCreateGroups) return;

			try
			{
				// Only the second option, the global one, yields true; any other selection creates
				// a local group.
				var global = SelectedCreateGroupItem == CreatePrincipalOptions[1];
				UsersAndGroupsWrapper.CreateGroup(global, null, GroupToCreate, string.Empty);

				// Replaces the typed name with the name returned by GetFullName, which the status
				// message and the reselection below then use.
				GroupToCreate = UsersAndGroupsWrapper.GetFullName(null, GroupToCreate);
				PrincipalStatusMessage = "Group " + GroupToCreate + " was created successfully";

				// The refresh must come before the reselection, or the new group would not yet be
				// in CommonPrincipals. If no entry matches, SelectedPrincipal becomes null.
				RefreshCommonAccountNames();

				SelectedPrincipal = CommonPrincipals.Where(c => string.Compare(c.Name, GroupToCreate, true) == 0).FirstOrDefault();
			}
			catch (Exception exc)
			{
				PrincipalStatusMessage = exc.Message;
			}
		}

		private void AddUserToGroupAction()
		{
			if (!CanAddUserToGroup) return;

			try
			{
				// SelectedPrincipal is non-null here, because CanAddUserToGroup is true only with
				// a selection. The typed name is passed as entered, without trimming.
				var global = SelectedPrincipal.Category == PrincipalCategory.GlobalGroup;

				UsersAndGroupsWrapper.AddMemberToGroup(global, null, SelectedUserToAdd, SelectedPrincipal.Name);
				PrincipalStatusMessage = string.Format("User {0} was successfully added to Group {1}", SelectedUserToAdd, SelectedPrincipal.Name);

				// Reloads the members, which also recomputes CanAddUserToGroup, so the name just
				// added now disables the button.
				SelectedPrincipalChanged();
			}
			catch (Exception exc)
			{
				PrincipalStatusMessage = exc.Message;
			}
		}

		private void RemoveUserFromGroupAction(string username)
		{
			// No is the default answer, and any result other than Yes cancels the removal.
			var mBoxRes = MessageBox.Show("Do you really want to remove " + username + " from the group " + SelectedPrincipal.Name + "?", "Remove user from group", MessageBoxButton.YesNo,
				MessageBoxImage.Question, MessageBoxResult.No);

			if (mBoxRes != MessageBoxResult.Yes) return;
			try
			{
				var global = SelectedPrincipal.Category == PrincipalCategory.GlobalGroup;

				// The argument order here is group name then user, the reverse of the order used
				// for AddMemberToGroup.
				UsersAndGroupsWrapper.RemoveMemberFromGroup(global, null, SelectedPrincipal.Name, username);

				PrincipalStatusMessage = string.Format("User {0} was successfully removed from Group {1}", username, SelectedPrincipal.Name);
				SelectedPrincipalChanged();
			}
			catch (Exception exc)
			{
				PrincipalStatusMessage = exc.Message;
			}
		}
	}
}
