/*
 * Holds one kanban board's state for WPF data binding. It is built either from a parsed JSON row
 * or from a typed title, and each bindable setter raises PropertyChanged through
 * NotifyPropertyChanged only when the value really changes. Title editing runs through
 * IsEditingTitle, which seeds or clears EditTitle, and EditTitle in turn refreshes the NumberCount
 * text. UpdateBoard copies identity fields from another instance, and EnabledEditStatus turns off
 * both editing flags.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using LorraRex.Util;
using LorraRex.View.Common.Models;
using System.ComponentModel;
using System.Text.Json.Nodes;
using System.Windows;

namespace LorraRex.DB.Data
{
	/// <summary>
	/// クラス
	/// </summary>
	public class KanbanBoardData : INotifyPropertyChanged
	{
		//イベントハンドラー
		public event PropertyChangedEventHandler PropertyChanged;

		public long BoardId = 0;
		private string title = "";
		private bool isEditingTitle = false;
		public double Position = 0;
		private ObservableCollection<KanbanCardData> boardCardList = new ObservableCollection<KanbanCardData>();
		private bool newBoard = false;
		private TextAlignment titleAlignment = TextAlignment.Center;
		private bool isCreateCard = false;

		public int LastCardIndex { get; set; } = -1;
		public int ScrollCardIndex { get; set; } = -1;
		public bool HasLoadCards = false;
		public List<KanbanCardData> ListCard200 = new List<KanbanCardData>();

		public int NewCardNameLimit = 100;
		public int TitleLimit = 30;

		private string newCardName = "";

		private string editTitle = "";

		private string numberCount;

		private Thickness borderMargin;

		private int amountOfCards = 0;

		

		/// <summary>
		/// Parseから返されたJsonからインスタンス生成
		/// </summary>
		/// <param name="jsonObject"></param>
		public KanbanBoardData(JsonObject jsonObject)
		{
			try
			{
				// The Id cast runs first; if it or any later read throws, the catch leaves the
				// remaining fields at their defaults, yet BorderMargin below is still set.
				BoardId = (long)jsonObject[ToDoKanbanTable.ColumnName.Id];
				this.Title = CommonUtil.GetStringFromJson(jsonObject, ToDoKanbanTable.ColumnName.Title, "");
				this.Position = CommonUtil.GetDoubleFromJson(jsonObject, ToDoKanbanTable.ColumnName.Position, 0);
				//新リストが追加された場合はnewFlgもある
				if (jsonObject[ToDoKanbanTable.ColumnName.NewFlg] != null)
				{
					this.NewBoard = (bool)jsonObject[ToDoKanbanTable.ColumnName.NewFlg];
					TitleAlignment = TextAlignment.Left;
				}
				// With TitleLimit at 30 this shows 0/30 before any editing; the title-only
				// constructor does not set it, so NumberCount stays null there until EditTitle
				// changes.
				NumberCount = "0/" + TitleLimit;
			}
			catch (Exception)
			{

			}
			BorderMargin = new Thickness(5, 10, 5, 10);
		}

		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="title"></param>
		public KanbanBoardData(string title)
		{
			try
			{
				BoardId = 0;
				Position = 0;
				Title = title;
				NewBoard = true;
				TitleAlignment = TextAlignment.Left;
			}
			catch (Exception)
			{

			}
			BorderMargin = new Thickness(5, 10, 5, 10);
		}

		/// <summary>
		/// 更新
		/// </summary>
		/// <param name="kanbanBoardData"></param>
		public void UpdateBoard(KanbanBoardData kanbanBoardData)
		{
			BoardId = kanbanBoardData.BoardId;
			Title = kanbanBoardData.Title;
			Position = kanbanBoardData.Position;
			NewBoard = kanbanBoardData.NewBoard;
			// Only identity fields are copied; the card list, edit state and AmountOfCards are
			// kept, while HasLoadCards is cleared so the cards count as not loaded.
			HasLoadCards = false;
		}

		/// <summary>
		/// ボード名
		/// </summary>
		public string Title
		{
			get { return title; }
			set
			{
				if (title != value)
				{
					title = value;
					NotifyPropertyChanged(KanbanPageConst.binding_title);
				}
			}
		}
		/// <summary>
		/// 新規作成フラグ
		/// </summary>
		public bool NewBoard
		{
			get { return newBoard; }
			set
			{
				if (newBoard != value)
				{
					newBoard = value;
					NotifyPropertyChanged(KanbanPageConst.binding_newBoard);
				}
			}
		}
		/// <summary>
		/// ボード編集中
		/// </summary>
		public bool IsEditingTitle
		{
			get { return isEditingTitle; }
			set
			{
				if (isEditingTitle != value)
				{
					isEditingTitle = value;
					//作業中の場合は現在のタイトルをセット
					if (isEditingTitle && !NewBoard)
					{
						EditTitle = this.Title;
					}
					else
					{
						EditTitle = "";
					}
					NotifyPropertyChanged(KanbanPageConst.binding_isEditingTitle);
				}
			}
		}
		/// <summary>
		/// カード編集フラグ
		/// </summary>
		public bool IsCreateCard
		{
			get { return isCreateCard; }
			set
			{
				if (isCreateCard != value)
				{
					isCreateCard = value;
					NotifyPropertyChanged(KanbanPageConst.binding_isCreateCard);
				}
			}
		}
		/// <summary>
		/// カード名
		/// </summary>
		public string NewCardName
		{
			get { return newCardName; }
			set
			{
				if (NewCardName != value)
				{
					// Values longer than NewCardNameLimit (100) are dropped: the stored name is
					// kept and no change is raised.
					if (value.Length > NewCardNameLimit)
					{
						NewCardName = newCardName;
					}
					else
					{
						newCardName = value;
						NotifyPropertyChanged(KanbanPageConst.binding_newCardName);
					}
				}
			}
		}
		/// <summary>
		/// カードリスト
		/// </summary>
		public ObservableCollection<KanbanCardData> BoardCardList
		{
			get { return boardCardList; }
			set
			{
				if (boardCardList != value)
				{
					boardCardList = value;
					NotifyPropertyChanged(KanbanPageConst.binding_boardCardList);
				}
			}
		}
		/// <summary>
		/// ボードカラーのマージン
		/// </summary>
		public Thickness BorderMargin
		{
			get { return borderMargin; }
			set
			{
				if (borderMargin != value)
				{
					borderMargin = value;
					NotifyPropertyChanged(KanbanPageConst.binding_borderMargin);
				}
			}
		}
		/// <summary>
		/// バインドしているプロパティが変更された時のイベントを登録する部分
		/// </summary>
		/// <param name="propName"></param>
		protected void NotifyPropertyChanged(string propName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
		}
		/// <summary>
		/// タイトル表示位置
		/// </summary>
		public TextAlignment TitleAlignment
		{
			get { return titleAlignment; }
			set
			{
				if (titleAlignment != value)
				{
					titleAlignment = value;
					NotifyPropertyChanged(KanbanPageConst.binding_titleAlignment);
				}
			}
		}
		/// <summary>
		/// count表示
		/// </summary>
		public string NumberCount
		{
			get { return numberCount; }
			set
			{
				if (numberCount != value)
				{
					numberCount = value;
					NotifyPropertyChanged(KanbanPageConst.binding_numberCount);
				}
			}
		}

		/// <summary>
		/// 編集用タイトル
		/// </summary>
		public string EditTitle
		{
			get { return editTitle; }
			set
			{
				// Input beyond 30 characters is ignored without notification, so the bound text
				// cannot grow past the counter's limit.
				if(value.Length > 30)
				{
					return;
				}
				if (editTitle != value)
				{
					editTitle = value;
					// For example, a 12-character edit title yields 12/30.
					NumberCount = editTitle.Length + "/" + TitleLimit;
					NotifyPropertyChanged(KanbanPageConst.binding_editTitle);
				}
			}
		}

		/// <summary>
		/// 編集を解除
		/// </summary>
		public void EnabledEditStatus()
		{
			// Card creation is turned off first, then title editing, which also clears EditTitle.
			IsCreateCard = false;
			IsEditingTitle = false;
		}

		/// <summary>
		/// カード数
		/// </summary>
		public int AmountOfCards
		{
			get { return amountOfCards; }
			set
			{
				if (amountOfCards != value)
				{
					// Negative counts clamp to zero, e.g. -3 stores 0; the card list's binding
					// name is raised along with AmountOfCards.
					if (value < 0)
					{
						amountOfCards = 0;
					}
					else
					{
						amountOfCards = value;
					}
					NotifyPropertyChanged(KanbanPageConst.binding_boardCardList);
					NotifyPropertyChanged(nameof(AmountOfCards));
				}
			}
		}

	}
}
