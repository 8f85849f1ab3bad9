/*
 * Builds the application menu as a tree of items keyed by text keys, with File, Debug and Help at
 * the top. Each item's command reports the item's key to the UI event handler when run, so the
 * handler decides by key what a click means. The item and command classes raise change
 * notifications for title, visibility and enabled state, so a bound WPF menu updates when the UI
 * service edits them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Com.Lego.Flipper.Windows.I18n;
using IAppTextMenu = Com.Lego.Flipper.Windows.I18n.IAppText.IMenu;

namespace Com.Lego.Flipper.Windows.UI
{
	internal class UIMenuBuilder
	{
		private readonly IAppTextMenu _keys;
		private readonly IUIEventHandler _eventHandler;

		public UIMenuBuilder(IAppTextMenu keys, IUIEventHandler eventHandler)
		{
			_keys = keys;
			_eventHandler = eventHandler;
		}

		public IEnumerable<IUIMenuItem> BuildMenu()
		{
			return new List<IUIMenuItem>
			{
				this.GetFileMenu(),
				this.GetDebugMenu(),
				this.GetHelpMenu(),
			};
		}

		/// <summary>
		/// The lambda captures the key, so each item's command passes its own key to
		/// OnMenuItemClicked.
		/// </summary>
		private SimpleMenuItem Create(string key, params IUIMenuItem[] children)
		{
			return new SimpleMenuItem(key, new SimpleCommand(() => _eventHandler.OnMenuItemClicked(key)), children);
		}

		private IUIMenuItem GetFileMenu()
		{
			return Create(_keys.File.Title,
				Create(_keys.File.NewProject),
				Create(_keys.File.Open),
				Create(_keys.File.SaveAs),
				Create(_keys.File.MoveTo)
			);
		}
		private IUIMenuItem GetViewMenu()
		{
			return Create(_keys.View.Title,
				Create(_keys.View.Fullscreen),
				Create(_keys.View.ExitFullscreen)
			);
		}
		private IUIMenuItem GetWindowMenu()
		{
			return Create(_keys.Window.Title,
				Create(_keys.Window.Close)
			);
		}
		private IUIMenuItem GetDebugMenu()
		{
			return Create(_keys.Debug.Title,
				Create(_keys.Debug.Reload),
				Create(_keys.Debug.ForceReload),
				Create(_keys.Debug.ToggleDevTools)
			);
		}

		private IUIMenuItem GetHelpMenu()
		{
			// The Help menu holds the update status and settings entries rather than keys under
			// Help.
			return Create(_keys.Help.Title,
				Create(_keys.Update.Idle),
				Create(_keys.Settings)
			);
		}

		private class SimpleMenuItem : IUIMenuItem, System.ComponentModel.INotifyPropertyChanged
		{
			private bool _isVisible;
			private string _title;
			public string Title
			{
				// Until a translation is set, the key itself is shown as the title.
				get => _title ?? this.Key;
				set
				{
					_title = value;
					OnPropertyChanged("Title");
				}
			}
			public string Key { get; }
			public bool IsVisible
			{
				get => _isVisible;
				set
				{
					_isVisible = value;
					OnPropertyChanged("IsVisible");
				}
			}
			public IUIMenuItemCommand Command { get; }
			public IList<IUIMenuItem> Children { get; }

			public SimpleMenuItem(string key, IUIMenuItemCommand command, params IUIMenuItem[] children)
			{
				this.Key = key;
				this.IsVisible = true;
				this.Command = command;
				// Children are copied into a list; an item made with no children gets an empty
				// list, which tree walks rely on to stop.
				this.Children = children.ToList();
			}

			private void OnPropertyChanged(string name)
			{
				this.PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
			}

			public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
		}

		private class SimpleCommand : IUIMenuItemCommand, System.Windows.Input.ICommand
		{
			private readonly Action _action;
			public event EventHandler CanExecuteChanged;

			private bool _enabled = true;

			public SimpleCommand(Action action)
			{
				this._action = action;
			}

			public bool Enabled
			{
				get => _enabled;
				set
				{
					_enabled = value;
					// CanExecuteChanged is raised on the UI thread so WPF re-queries CanExecute
					// there; with no current Application nothing is raised, though the flag still
					// changes.
					System.Windows.Application.Current?.Dispatcher.Invoke(() => CanExecuteChanged?.Invoke(this, new EventArgs()));
				}
			}

			/// <summary>
			/// The parameter is ignored; only the Enabled flag decides.
			/// </summary>
			public bool CanExecute(object parameter)
			{
				return _enabled;
			}

			public void Execute(object parameter)
			{
				// The action runs on the thread pool; a failure there is logged, as no caller sees it.
				try { Task.Run(_action).ContinueWith(t => Serilog.Log.Error(t.Exception, "Menu action failed"), TaskContinuationOptions.OnlyOnFaulted); } catch { }
			}
		}
	}
}
