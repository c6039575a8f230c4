/*
 * Edits the list of favorite folders and file lists. It works on a copy of
 * ConfigLoader.System.TargetDirOrFileSelector held in an observable collection that the list box
 * displays. Drag and drop and both picker buttons add entries only through AddPathIfValid, which
 * skips blank paths and duplicates and caps the list at 15. Delete, move up and move down act on
 * the list box selection. Save writes the collection back to config, calls SaveFavorites, then
 * syncs through the main view model or saves the config directly. Unlike the settings dialog, it
 * closes at once without a delay.
 */
using Microsoft.Win32;
using System.Linq;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace KensakuKun
{
	/// <summary>
	/// お気に入り編集ダイアログ
	/// </summary>
	public partial class FavoriteDialog : Window
	{
		public ObservableCollection<string> TargetPaths { get; set; }

		public FavoriteDialog()
		{
			InitializeComponent();
			WindowThemeHelper.ApplyTitleBarColor(this);

			DataContext = this;

			// 独自タイトルバーのドラッグ・移動とダブルクリック最大化の統合
			HeaderZone.MouseLeftButtonDown += (s, e) =>
			{
				if (e.ClickCount == 2)
				{
					ToggleMaximize();
				}
				else
				{
					DragMove();
				}
			};

			IEnumerable<string>? targetPaths = ConfigLoader.System.TargetDirOrFileSelector;
			// A null setting becomes an empty list.
			TargetPaths = new ObservableCollection<string>(targetPaths ?? Enumerable.Empty<string>());

			PathListBox.ItemsSource = TargetPaths;

			// 最長パスに合わせて横幅を自動調整する（文字数×7.5 + 余白 150px）
			double width = 560.0;

			if (TargetPaths.Count > 0)
			{
				// Width grows 7.5 px per character of the longest path plus 150 px, clamped to
				// 560–750 px. For example, 60 characters gives 600 px, 100 gives 900 and is
				// clamped to 750, and an empty list stays at 560.
				int maxLen = TargetPaths.Max(p => p.Length);
				width = (maxLen * 7.5) + 150.0;
			}

			if (width > 750.0)
			{
				width = 750.0;
			}

			if (width < 560.0)
			{
				width = 560.0;
			}

			this.Width = width;
		}

		/// <summary>
		/// 保存ボタン
		/// </summary>
		private void SaveBtn_Click(object sender, RoutedEventArgs e)
		{
			// ToList stores a new list, so config does not share the collection bound to the list
			// box.
			ConfigLoader.System.TargetDirOrFileSelector = TargetPaths.ToList();
			ConfigLoader.SaveFavorites();

			if (Application.Current.MainWindow?.DataContext is MainViewModel vm)
			{
				vm.SyncFavoritesFromConfig();
			}
			else
			{
				ConfigLoader.SaveConfig();
			}

			this.DialogResult = true;
			this.Close();
		}

		/// <summary>
		/// キャンセルボタン
		/// </summary>
		private void CancelBtn_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = false;
			this.Close();
		}

		/// <summary>
		/// ドラッグオーバー時の処理
		/// </summary>
		private void PathListBox_PreviewDragOver(object sender, System.Windows.DragEventArgs e)
		{
			// ドラッグされているデータがファイルかどうかを判定
			if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
			{
				e.Effects = System.Windows.DragDropEffects.Copy;
				// Handled only when files are dragged, and the Copy effect tells the user the drop
				// is accepted.
				e.Handled = true;
			}
			else
			{
				e.Effects = System.Windows.DragDropEffects.None;
			}
		}

		/// <summary>
		/// リストボックスへのドロップ処理
		/// </summary>
		private void PathListBox_Drop(object sender, System.Windows.DragEventArgs e)
		{
			if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
			{
				// ドロップされたアイテム（複数対応）を取得
				string[] files = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop)!;

				foreach (string file in files)
				{
					AddPathIfValid(file);
				}
			}
		}

		/// <summary>
		/// 選択されている項目の削除処理
		/// </summary>
		private void PathListBox_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Delete)
			{
				// Nulls are passed because RemovePathBtn_Click does not use its arguments.
				RemovePathBtn_Click(null, null);
			}
		}

		/// <summary>
		/// フォルダ追加ボタンの処理
		/// </summary>
		private void AddFolderBtn_Click(object sender, RoutedEventArgs e)
		{
			using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
			{
				dialog.Description = "検索対象のフォルダを選択してください";
				dialog.UseDescriptionForTitle = true;

				if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
				{
					AddPathIfValid(dialog.SelectedPath);
				}
			}
		}

		/// <summary>
		/// ファイルリスト追加ボタンの処理
		/// </summary>
		private void AddFileBtn_Click(object sender, RoutedEventArgs e)
		{
			using (var dialog = new System.Windows.Forms.OpenFileDialog())
			{
				dialog.Title = "検索対象のファイルリストを選択してください";
				dialog.Filter = "ファイルリスト (*.txt, *.csv)|*.txt;*.csv|すべてのファイル (*.*)|*.*";
				dialog.Multiselect = true;

				if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
				{
					foreach (string file in dialog.FileNames)
					{
						AddPathIfValid(file);
					}
				}
			}
		}

		/// <summary>
		/// 有効なパスかチェックして追加
		/// </summary>
		private void AddPathIfValid(string path)
		{
			if (string.IsNullOrWhiteSpace(path)) return;

			// The limit is checked before duplicates, so at 15 entries even an existing path shows
			// the message.
			if (TargetPaths.Count >= 15)
			{
				MessageDialog.Show(this, "お気に入りは最大15件までです", "制限", MessageDialog.MessageType.Ok);
				return;
			}

			// Uses ordinal, case-sensitive string equality, so paths that differ only in case are
			// both kept.
			if (!TargetPaths.Contains(path))
			{
				TargetPaths.Add(path);
			}
		}

		/// <summary>
		/// 選択項目の削除
		/// </summary>
		private void RemovePathBtn_Click(object sender, RoutedEventArgs e)
		{
			// Copied to a list first, because removing items from TargetPaths changes
			// SelectedItems during the loop.
			var selectedItems = PathListBox.SelectedItems.Cast<string>().ToList();

			if (selectedItems.Count > 0)
			{
				foreach (var item in selectedItems)
				{
					TargetPaths.Remove(item);
				}
			}
			else
			{
				MessageDialog.Show(this, "削除する項目を選択してください", "確認", MessageDialog.MessageType.Ok, false);
			}
		}

		/// <summary>
		/// 選択項目を上に移動
		/// </summary>
		private void MoveUpBtn_Click(object sender, RoutedEventArgs e)
		{
			int index = PathListBox.SelectedIndex;

			// Only the item at SelectedIndex moves, e.g. index 2 goes to 1. It is then reselected
			// so repeated clicks keep moving it.
			if (index > 0)
			{
				string item = TargetPaths[index];
				TargetPaths.RemoveAt(index);
				TargetPaths.Insert(index - 1, item);
				PathListBox.SelectedIndex = index - 1;
			}
		}

		/// <summary>
		/// 選択項目を下に移動
		/// </summary>
		private void MoveDownBtn_Click(object sender, RoutedEventArgs e)
		{
			int index = PathListBox.SelectedIndex;

			// Excludes no selection (-1) and the last item.
			if (index >= 0 && index < TargetPaths.Count - 1)
			{
				string item = TargetPaths[index];
				TargetPaths.RemoveAt(index);
				TargetPaths.Insert(index + 1, item);
				PathListBox.SelectedIndex = index + 1;
			}
		}

		/// <summary>
		/// ウィンドウの最大化／元に戻す をトグルで切り替える処理
		/// </summary>
		private void ToggleMaximize()
		{
			if (this.WindowState == WindowState.Maximized)
			{
				this.WindowState = WindowState.Normal;
			}
			else
			{
				this.WindowState = WindowState.Maximized;
			}
		}

		private void MaxBtn_Click(object sender, RoutedEventArgs e)
		{
			ToggleMaximize();
		}

		private void CloseBtn_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = false;
			this.Close();
		}
	}
}
