/*
 * Carries out UI requests against the main window: it builds the menu tree on first use, walks it
 * to change visibility, enabled state and titles, and shows file and folder dialogs. Menu items
 * are matched by the text keys they were built from, so the same keys from the text service drive
 * both building and lookup. Each dialog runs synchronously on the WPF dispatcher, so the task it
 * returns is already complete, and a dismissed dialog yields null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using IAppTextMenu = Com.Lego.Flipper.Windows.I18n.IAppText.IMenu;
using Com.Lego.Flipper.Windows.I18n;
using Com.Lego.Flipper.Windows.Configuration.Types;
using System.IO;
using System.Windows.Forms;

namespace Com.Lego.Flipper.Windows.UI
{
	internal class DefaultUIService : IUIService
	{
		/// <summary>
		/// Extensions must hold at least one entry, because the file dialogs take the first as the
		/// default extension and build the filter from all of them.
		/// </summary>
		public class Options
		{
			public FileAssociationElement[] Extensions { get; set; }
		}

		private readonly ILogger _logger;
		private readonly ITextService _textService;
		private readonly IUIEventHandler _eventHandler;
		private readonly IMainWindow _mainWindow;
		private readonly Options _opts;

		public DefaultUIService(
			ILogger<DefaultUIService> logger,
			IOptions<Options> opts,
			ITextService textService,
			IUIEventHandler eventHandler,
			IMainWindow mainWindow)
		{
			this._logger = logger;
			this._textService = textService;
			this._eventHandler = eventHandler;
			this._mainWindow = mainWindow;
			this._opts = opts.Value;
		}

		/// <summary>
		/// The menu is cached on the main window; when none is there yet, it is built from the menu
		/// text keys and stored, so later calls edit the same item objects the window shows.
		/// </summary>
		private IList<IUIMenuItem> GetMainMenu()
		{
			var menu = this._mainWindow.MenuItems;

			if (menu == null)
			{
				menu = new UIMenuBuilder(this._textService.GetKeys<IAppTextMenu>(), this._eventHandler).BuildMenu().ToList();

				this._mainWindow.MenuItems = menu;
			}

			return menu;
		}

		/// <summary>
		/// Depth-first walk that applies the action to each item before its children; leaves have
		/// empty child lists, which end the recursion.
		/// </summary>
		private void EachMenuItem(IList<IUIMenuItem> items, Action<IUIMenuItem> action)
		{
			foreach (var item in items)
			{
				action(item);

				EachMenuItem(item.Children, action);
			}
		}

		public void MenuSetDebugEnabled(bool isDebug)
		{
			// Only the item whose key equals the Debug menu title changes visibility; its children
			// keep their own flags.
			var debugKey = this._textService.GetKeys<IAppTextMenu.IDebug>().Title;

			EachMenuItem(this.GetMainMenu(), i =>
			{
				if (i.Key == debugKey)
				{
					i.IsVisible = isDebug;
				}
			});
		}

		public void MenuUpdateTranslations()
		{
			// Every item in the tree, submenus included, gets the translation of its own key.
			EachMenuItem(this.GetMainMenu(), i => i.Title = this._textService.GetTranslation(i.Key));
		}

		public void MenuSetFileSaveEnabled(bool isEnabled)
		{
			var fileMenu = this._textService.GetKeys<IAppTextMenu.IFile>();
			// Only Move To and Save As are toggled; Open and New Project keep their state.
			var targets = new[] { fileMenu.MoveTo, fileMenu.SaveAs };

			EachMenuItem(this.GetMainMenu(), i =>
			{
				if (targets.Contains(i.Key))
				{
					i.Command.Enabled = isEnabled;
				}
			});
		}

		public Task<string> ShowSaveAsDialogAsync(string path)
		{
			var key = this._textService.GetKeys<IAppTextMenu.IFile>().SaveAs;
			var tcs = new TaskCompletionSource<string>();

			// Invoke blocks until the modal dialog closes and the result is set, so the caller
			// awaits a task that is already finished.
			System.Windows.Application.Current.Dispatcher.Invoke(() =>
			{
				// The given path is split into its file name and its folder, to preselect both.
				var saveFileDialog = new System.Windows.Forms.SaveFileDialog
				{
					Title = this._textService.GetTranslation(key),
					DefaultExt = $".{this._opts.Extensions.First()}",
					Filter = this.GetFilter(),
					FileName = Path.GetFileName(path),
					InitialDirectory = Path.GetDirectoryName(path),
					OverwritePrompt = true,
				};
				var result = saveFileDialog.ShowDialog();

				// OK or Yes gives the chosen path; any other result, such as Cancel, gives null.
				tcs.SetResult(result == DialogResult.OK || result == DialogResult.Yes ? saveFileDialog.FileName : null);
			});

			return tcs.Task;
		}

		public Task<string[]> ShowOpenDialogAsync()
		{
			var key = this._textService.GetKeys<IAppTextMenu.IFile>().Open;
			var tcs = new TaskCompletionSource<string[]>();

			System.Windows.Application.Current.Dispatcher.Invoke(() =>
			{
				// Multiselect makes FileNames hold every picked file, hence the array result.
				var openFileDialog = new System.Windows.Forms.OpenFileDialog
				{
					Title = this._textService.GetTranslation(key),
					DefaultExt = $".{this._opts.Extensions.First()}",
					Filter = this.GetFilter(),
					Multiselect = true,
				};
				var result = openFileDialog.ShowDialog();

				tcs.SetResult(result == DialogResult.OK || result == DialogResult.Yes ? openFileDialog.FileNames : null);
			});

			return tcs.Task;
		}

		public Task<string> ShowMoveToDialogAsync(string initialPath)
		{
			var key = this._textService.GetKeys<IAppTextMenu.IFile>().MoveTo;
			var tcs = new TaskCompletionSource<string>();

			System.Windows.Application.Current.Dispatcher.Invoke(() =>
			{
				// UseDescriptionForTitle shows the translated Move To text as the window title.
				var dialog = new FolderBrowserDialog
				{
					UseDescriptionForTitle = true,
					Description = this._textService.GetTranslation(key),
					SelectedPath = initialPath,
					ShowNewFolderButton = true
				};
				var result = dialog.ShowDialog();

				tcs.SetResult(result == DialogResult.OK || result == DialogResult.Yes ? dialog.SelectedPath : null);
			});

			return tcs.Task;
		}

		private string GetFilter()
		{
			// Each extension becomes a "Name (*.ext)|*.ext|" pair and the last bar is trimmed:
			// Projects/proj and Backups/bak give "Projects (*.proj)|*.proj|Backups (*.bak)|*.bak".
			return string.Join("", this._opts.Extensions.Select(x => $"{x.Name} (*.{x.Ext})|*.{x.Ext}|")).TrimEnd('|');
		}

		public void ToggleDebugTools()
		{

			this._mainWindow.ToggleDebugTools();
		}

		public void Reload(bool force)
		{

			this._mainWindow.Reload(force);
		}
	}
}
