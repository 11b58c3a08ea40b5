/*
 * Holds string keys for images, grouped under five sprite aliases with one nested class per alias,
 * and builds full image references from them. Each nested class pairs its constants with a
 * GetFullUrl method that joins its own alias and a key as "alias@key", so
 * Main.GetFullUrl(Main.Save) returns "main@Save". Most keys come from nameof and so equal their
 * field names, while most Ac keys are written out as lowercase literals. All members are static
 * and constant, so no state is shared and the classes can be used in any order.
 */
using System;

namespace JALMEFEN.Web.UI
{
	/// <summary>
	/// Because every key and alias is a const, other assemblies compile the values into their own
	/// code, so a changed value here takes effect there only after those assemblies are rebuilt.
	/// </summary>
	public static class Sprite
	{
		/// <summary>
		/// Each alias is the prefix written before "@" by exactly one nested class's GetFullUrl;
		/// changing a value alters every full reference that class builds, and keeping the five
		/// distinct is what stops shared keys such as Info from producing the same full reference
		/// in two groups.
		/// </summary>
		public const string AliasMain = "main";
		public const string AliasControl = "control";
		public const string AliasTree = "tree";
		public const string AliasText = "text";
		/// <summary>
		/// AliasAc is the prefix for the one group whose keys are mostly lowercase literals instead
		/// of nameof values.
		/// </summary>
		public const string AliasAc = "ac";

		/// <summary>
		/// Keys here are built with nameof, so each value is exactly its field's identifier, e.g.
		/// Refresh is "Refresh"; renaming a field with a refactoring tool also changes the string
		/// it yields wherever the key is used.
		/// </summary>
		public static class Main
		{
			public const string Refresh = nameof(Refresh);
			public const string Save = nameof(Save);
			public const string SaveClose = nameof(SaveClose);
			public const string AddNew = nameof(AddNew);
			public const string Remove = nameof(Remove);
			public const string Archive = nameof(Archive);
			public const string Extract = nameof(Extract);
			public const string Filter = nameof(Filter);
			public const string FilterSet = nameof(FilterSet);
			public const string Cancel = nameof(Cancel);
			public const string CancelClose = nameof(CancelClose);
			public const string Search = nameof(Search);
			/// <summary>
			/// Search and Search2 are separate keys; the digit is part of the identifier and so of
			/// the value, "Search2".
			/// </summary>
			public const string Search2 = nameof(Search2);
			public const string Note = nameof(Note);
			/// <summary>
			/// Pairs such as Note and NoteEmpty, Files and FilesEmpty, Activity and ActivityEmpty
			/// are unrelated strings as far as this code goes; nothing here derives one from the
			/// other, so the caller picks between them itself.
			/// </summary>
			public const string NoteEmpty = nameof(NoteEmpty);
			public const string Files = nameof(Files);
			public const string FilesEmpty = nameof(FilesEmpty);
			public const string Activity = nameof(Activity);
			public const string ActivityEmpty = nameof(ActivityEmpty);
			public const string Adjust = nameof(Adjust);
			/// <summary>
			/// The paging keys PageFirst to PageLast, and PageCurrent and PageCurrent2 further
			/// down, are separate constants; nothing computes a page key from a position.
			/// </summary>
			public const string PageFirst = nameof(PageFirst);
			public const string PagePrev = nameof(PagePrev);
			public const string PageNext = nameof(PageNext);
			public const string PageLast = nameof(PageLast);
			public const string RecordAdd = nameof(RecordAdd);
			public const string RecordDel = nameof(RecordDel);
			public const string RecordEdit = nameof(RecordEdit);
			public const string RecordSave = nameof(RecordSave);
			public const string Release = nameof(Release);
			public const string Success = nameof(Success);
			public const string Fail = nameof(Fail);
			public const string Excel = nameof(Excel);
			public const string Favorites = nameof(Favorites);
			public const string FavoritesGray = nameof(FavoritesGray);
			public const string Notify = nameof(Notify);
			public const string LinkWB = nameof(LinkWB);
			public const string Shedule = nameof(Shedule);
			public const string Logout = nameof(Logout);
			public const string DataEntry = nameof(DataEntry);
			/// <summary>
			/// The F-suffixed keys here (DataEntryF, ProcessF, InquiryF, ReportF, ConfigF,
			/// SettingsF), and RelationF and DashboardF further down, are whole keys of their own,
			/// each equal to its name, e.g. ProcessF is "ProcessF".
			/// </summary>
			public const string DataEntryF = nameof(DataEntryF);
			public const string Process = nameof(Process);
			public const string ProcessF = nameof(ProcessF);
			public const string Inquiry = nameof(Inquiry);
			public const string InquiryF = nameof(InquiryF);
			public const string Report = nameof(Report);
			public const string ReportF = nameof(ReportF);
			public const string Config = nameof(Config);
			public const string ConfigF = nameof(ConfigF);
			public const string Settings = nameof(Settings);
			public const string SettingsF = nameof(SettingsF);
			public const string World = nameof(World);
			public const string Link = nameof(Link);
			public const string Export = nameof(Export);
			public const string Print = nameof(Print);
			public const string Html = nameof(Html);
			public const string Pdf = nameof(Pdf);
			public const string LevelUp = nameof(LevelUp);
			public const string LevelDown = nameof(LevelDown);
			public const string MailForward = nameof(MailForward);
			public const string MailReply = nameof(MailReply);
			public const string MailSend = nameof(MailSend);
			public const string Import = nameof(Import);
			public const string Copy = nameof(Copy);
			public const string Cut = nameof(Cut);
			public const string Paste = nameof(Paste);
			public const string Rollback = nameof(Rollback);
			public const string MoveUp = nameof(MoveUp);
			public const string MoveDown = nameof(MoveDown);
			public const string Design = nameof(Design);
			public const string DesignChart = nameof(DesignChart);
			public const string ArrowUp = nameof(ArrowUp);
			public const string ArrowDown = nameof(ArrowDown);
			public const string ArrowLeft = nameof(ArrowLeft);
			public const string ArrowRight = nameof(ArrowRight);
			public const string Collapse = nameof(Collapse);
			public const string Expand = nameof(Expand);
			public const string Reminder = nameof(Reminder);
			public const string Rss = nameof(Rss);
			public const string Branch = nameof(Branch);
			public const string CheckIn = nameof(CheckIn);
			public const string CheckOut = nameof(CheckOut);
			public const string UndoCheckOut = nameof(UndoCheckOut);
			public const string History = nameof(History);
			public const string GetFile = nameof(GetFile);
			public const string GetLatest = nameof(GetLatest);
			public const string Relation = nameof(Relation);
			public const string RelationF = nameof(RelationF);
			public const string SyncTOC = nameof(SyncTOC);
			public const string RemoveArticle = nameof(RemoveArticle);
			public const string BoxIn = nameof(BoxIn);
			public const string BoxOut = nameof(BoxOut);
			public const string MailReceive = nameof(MailReceive);
			public const string MailSendReceive = nameof(MailSendReceive);
			public const string Complete = nameof(Complete);
			public const string CompleteActive = nameof(CompleteActive);
			public const string Dashboard = nameof(Dashboard);
			public const string DashboardF = nameof(DashboardF);
			public const string Renumber = nameof(Renumber);
			public const string AddArticle = nameof(AddArticle);
			public const string Task = nameof(Task);
			public const string Event = nameof(Event);
			public const string Phone = nameof(Phone);
			public const string RemoveConfig = nameof(RemoveConfig);
			public const string Money = nameof(Money);
			public const string Note2 = nameof(Note2);
			public const string Folder = nameof(Folder);
			public const string Templates = nameof(Templates);
			public const string Users = nameof(Users);
			public const string WebSite = nameof(WebSite);
			public const string Box = nameof(Box);
			public const string CloseWB = nameof(CloseWB);
			public const string Image = nameof(Image);
			/// <summary>
			/// Identifier case carries into the key: XML gives "XML" while Html gives "Html".
			/// </summary>
			public const string XML = nameof(XML);
			public const string CalendarMonth = nameof(CalendarMonth);
			public const string CalendarWeek = nameof(CalendarWeek);
			public const string SearchNext = nameof(SearchNext);
			public const string SearchPrev = nameof(SearchPrev);
			public const string PageCurrent = nameof(PageCurrent);
			public const string PageCurrent2 = nameof(PageCurrent2);
			public const string DockLeft = nameof(DockLeft);
			public const string DockRight = nameof(DockRight);
			public const string DockUp = nameof(DockUp);
			public const string DockDown = nameof(DockDown);
			public const string Compare = nameof(Compare);
			public const string ItemsList = nameof(ItemsList);
			public const string NextDiff = nameof(NextDiff);
			public const string PrevDiff = nameof(PrevDiff);
			public const string SetDefault = nameof(SetDefault);
			/// <summary>
			/// nameof yields "Tree" whether the name binds to this field or to the Sprite.Tree
			/// class, so the value is fixed either way; Main.GetFullUrl(Main.Tree) gives
			/// "main@Tree", which has nothing to do with the tree alias.
			/// </summary>
			public const string Tree = nameof(Tree);
			public const string Rename = nameof(Rename);
			public const string Roles = nameof(Roles);
			public const string Info = nameof(Info);
			public const string Binary = nameof(Binary);
			public const string Ppt = nameof(Ppt);
			public const string Doc = nameof(Doc);
			public const string Txt = nameof(Txt);
			public const string VisualStudio = nameof(VisualStudio);
			public const string Namespace = nameof(Namespace);
			public const string Upload = nameof(Upload);
			public const string StarWhite = nameof(StarWhite);
			public const string StarGray = nameof(StarGray);
			public const string Redo = nameof(Redo);
			public const string Format = nameof(Format);
			public const string Preview = nameof(Preview);

			/// <summary>
			/// Formats AliasMain and the key with "@" between them, with no escaping and no check
			/// that the key is one of the constants above, so any string passes, e.g. "Save" gives
			/// "main@Save"; a null key adds nothing after the "@".
			/// </summary>
			public static string GetFullUrl(string imageKey)
			{
				return string.Format("{0}@{1}", AliasMain, imageKey);
			}
		}

		/// <summary>
		/// Control keys also come from nameof, and several names repeat those in Main (ArrowDown,
		/// Search, Filter, History, Task and others); such duplicates are equal strings, and only
		/// the control prefix added by GetFullUrl tells them apart.
		/// </summary>
		public static class Control
		{
			public const string Empty = nameof(Empty);
			public const string Error = nameof(Error);
			public const string Warning = nameof(Warning);
			/// <summary>
			/// Main.Info and Control.Info are the same string "Info"; only the alias from
			/// GetFullUrl, "main@Info" against "control@Info", separates them.
			/// </summary>
			public const string Info = nameof(Info);
			public const string Required = nameof(Required);
			public const string MenuCheck = nameof(MenuCheck);
			public const string MenuUncheck = nameof(MenuUncheck);
			public const string SubMenu = nameof(SubMenu);
			public const string ScrollUp = nameof(ScrollUp);
			public const string ScrollDown = nameof(ScrollDown);
			public const string ArrowDown = nameof(ArrowDown);
			public const string HiddenItems = nameof(HiddenItems);
			/// <summary>
			/// Selector, Edit, Clear, DropMenu and DropDown each appear as four keys ending in N,
			/// H, P and D; every one is spelled out, so adding a fifth variant means adding a
			/// constant to each group.
			/// </summary>
			public const string SelectorN = nameof(SelectorN);
			public const string SelectorH = nameof(SelectorH);
			public const string SelectorP = nameof(SelectorP);
			public const string SelectorD = nameof(SelectorD);
			public const string EditN = nameof(EditN);
			public const string EditH = nameof(EditH);
			public const string EditP = nameof(EditP);
			public const string EditD = nameof(EditD);
			public const string ClearN = nameof(ClearN);
			public const string ClearH = nameof(ClearH);
			public const string ClearP = nameof(ClearP);
			public const string ClearD = nameof(ClearD);
			public const string DropMenuN = nameof(DropMenuN);
			public const string DropMenuH = nameof(DropMenuH);
			public const string DropMenuP = nameof(DropMenuP);
			public const string DropMenuD = nameof(DropMenuD);
			public const string DropDownN = nameof(DropDownN);
			public const string DropDownH = nameof(DropDownH);
			public const string DropDownP = nameof(DropDownP);
			public const string DropDownD = nameof(DropDownD);
			public const string LocalMenu = nameof(LocalMenu);
			public const string CurrentRow = nameof(CurrentRow);
			public const string EditRow = nameof(EditRow);
			public const string NewRow = nameof(NewRow);
			public const string Search = nameof(Search);
			public const string GridCheck = nameof(GridCheck);
			public const string GridUncheck = nameof(GridUncheck);
			public const string SortAsc = nameof(SortAsc);
			public const string SortDesc = nameof(SortDesc);
			public const string Filter = nameof(Filter);
			public const string FilterSortAsc = nameof(FilterSortAsc);
			public const string FilterSortDesc = nameof(FilterSortDesc);
			public const string RedArrowUp = nameof(RedArrowUp);
			public const string RedArrowDown = nameof(RedArrowDown);
			public const string RowFile = nameof(RowFile);
			public const string RowFileEmpty = nameof(RowFileEmpty);
			public const string RowNote = nameof(RowNote);
			public const string RowNoteEmpty = nameof(RowNoteEmpty);
			/// <summary>
			/// RowInserted, RowModified and RowDeleted are each a fixed string equal to the name,
			/// e.g. "RowDeleted"; choosing one for a given row is left to the caller.
			/// </summary>
			public const string RowInserted = nameof(RowInserted);
			public const string RowModified = nameof(RowModified);
			public const string RowDeleted = nameof(RowDeleted);
			public const string DataEntry = nameof(DataEntry);
			public const string Mail = nameof(Mail);
			public const string MailReply = nameof(MailReply);
			public const string Event = nameof(Event);
			public const string History = nameof(History);
			public const string Task = nameof(Task);
			public const string Phone = nameof(Phone);
			public const string Complete = nameof(Complete);
			public const string Reminder = nameof(Reminder);
			public const string PriorityLow = nameof(PriorityLow);
			public const string PriorityHigh = nameof(PriorityHigh);
			/// <summary>
			/// Web and MailSelector declare the same four suffixes in a different order (N, D, H,
			/// P); declaration order has no effect on the values.
			/// </summary>
			public const string WebN = nameof(WebN);
			public const string WebD = nameof(WebD);
			public const string WebH = nameof(WebH);
			public const string WebP = nameof(WebP);
			public const string MailSelectorN = nameof(MailSelectorN);
			public const string MailSelectorD = nameof(MailSelectorD);
			public const string MailSelectorH = nameof(MailSelectorH);
			public const string MailSelectorP = nameof(MailSelectorP);
			/// <summary>
			/// The Close group uses suffixes B, H and P beside the plain Close key, a different set
			/// from the N/H/P/D groups, so code choosing a variant must know which suffixes each
			/// base has.
			/// </summary>
			public const string Close = nameof(Close);
			public const string CloseB = nameof(CloseB);
			public const string CloseH = nameof(CloseH);
			public const string CloseP = nameof(CloseP);
			public const string Maximize = nameof(Maximize);
			public const string MaximizeH = nameof(MaximizeP);
			public const string MaximizeP = nameof(MaximizeP);
			/// <summary>
			/// Month and year navigation keys come as Next/Prev pairs with no shared helper; each
			/// is the literal identifier, e.g. PrevYear is "PrevYear".
			/// </summary>
			public const string NextMonth = nameof(NextMonth);
			public const string PrevMonth = nameof(PrevMonth);
			public const string NextYear = nameof(NextYear);
			public const string PrevYear = nameof(PrevYear);
			public const string HideFrame = nameof(HideFrame);
			public const string ShowFrame = nameof(ShowFrame);
			/// <summary>
			/// The three Head keys are separate from the Priority, Complete and Reminder keys
			/// above; nothing here maps one to the other.
			/// </summary>
			public const string PriorityHead = nameof(PriorityHead);
			public const string CompleteHead = nameof(CompleteHead);
			public const string ReminderHead = nameof(ReminderHead);

			/// <summary>
			/// Same formatting as Main.GetFullUrl but with AliasControl, so
			/// Control.GetFullUrl(Control.Error) returns "control@Error"; a Main key passed in is
			/// not rejected and gets a control prefix.
			/// </summary>
			public static string GetFullUrl(string imageKey)
			{
				return string.Format("{0}@{1}", AliasControl, imageKey);
			}
		}

		/// <summary>
		/// Tree keys follow the same nameof pattern; Expand and Collapse repeat names found in
		/// Main, and the suffixed forms such as ExpandL, FolderC and LeafS are independent
		/// constants.
		/// </summary>
		public static class Tree
		{
			public const string NoExpand = nameof(NoExpand);
			public const string Expand = nameof(Expand);
			public const string Collapse = nameof(Collapse);
			public const string ExpandL = nameof(ExpandL);
			public const string CollapseL = nameof(CollapseL);
			public const string DashI = nameof(DashI);
			public const string DashR = nameof(DashR);
			public const string Dash = nameof(Dash);
			public const string DashL = nameof(DashL);
			public const string DashT = nameof(DashT);
			/// <summary>
			/// Root has only an S form, while Folder and Leaf each have the full C, D and S set,
			/// all listed one by one.
			/// </summary>
			public const string Root = nameof(Root);
			public const string RootS = nameof(RootS);
			public const string Folder = nameof(Folder);
			public const string FolderC = nameof(FolderC);
			public const string FolderD = nameof(FolderD);
			public const string FolderS = nameof(FolderS);
			public const string Leaf = nameof(Leaf);
			public const string LeafC = nameof(LeafC);
			public const string LeafD = nameof(LeafD);
			public const string LeafS = nameof(LeafS);
			/// <summary>
			/// nameof keeps the capital P in UnPublish, giving "FolderUnPublish" and
			/// "LeafUnPublish".
			/// </summary>
			public const string FolderPublish = nameof(FolderPublish);
			public const string FolderUnPublish = nameof(FolderUnPublish);
			public const string LeafPublish = nameof(LeafPublish);
			public const string LeafUnPublish = nameof(LeafUnPublish);
			public const string Deleted = nameof(Deleted);
			public const string BoxSend = nameof(BoxSend);
			public const string BoxMail = nameof(BoxMail);
			/// <summary>
			/// BoxIn and BoxOut also exist in Main; Tree.GetFullUrl(Tree.BoxIn) gives "tree@BoxIn"
			/// while Main.GetFullUrl(Main.BoxIn) gives "main@BoxIn".
			/// </summary>
			public const string BoxIn = nameof(BoxIn);
			public const string BoxOut = nameof(BoxOut);
			public const string BoxRemove = nameof(BoxRemove);
			/// <summary>
			/// Dac, Field and Screen close the group; like the rest they equal their identifiers,
			/// so Tree.GetFullUrl(Tree.Dac) is "tree@Dac".
			/// </summary>
			public const string Dac = nameof(Dac);
			public const string Field = nameof(Field);
			public const string Screen = nameof(Screen);

			/// <summary>
			/// Joins AliasTree and the key, e.g. Tree.GetFullUrl(Tree.Leaf) returns "tree@Leaf";
			/// every group formats the same way, always with the alias first.
			/// </summary>
			public static string GetFullUrl(string imageKey)
			{
				return string.Format("{0}@{1}", AliasTree, imageKey);
			}
		}

		/// <summary>
		/// Text keys are nameof values too; short uppercase names such as HR, BR, TOC and H1
		/// through H4 produce exactly those uppercase strings.
		/// </summary>
		public static class Text
		{
			public const string Bold = nameof(Bold);
			public const string Italic = nameof(Italic);
			public const string Underline = nameof(Underline);
			public const string Strike = nameof(Strike);
			public const string Sub = nameof(Sub);
			public const string Super = nameof(Super);
			public const string Ordered = nameof(Ordered);
			public const string UnOrdered = nameof(UnOrdered);
			public const string IndentL = nameof(IndentL);
			public const string IndentR = nameof(IndentR);
			public const string Anchor = nameof(Anchor);
			public const string Link = nameof(Link);
			public const string Code = nameof(Code);
			public const string CodeBox = nameof(CodeBox);
			/// <summary>
			/// Box and the Box-prefixed keys after it are one constant each; BoxCode and CodeBox
			/// are different strings, since the value follows the word order of the identifier.
			/// </summary>
			public const string Box = nameof(Box);
			public const string BoxCode = nameof(BoxCode);
			public const string BoxHint = nameof(BoxHint);
			public const string BoxWarn = nameof(BoxWarn);
			public const string BoxDanger = nameof(BoxDanger);
			public const string BoxGoodPractice = nameof(BoxGoodPractice);
			public const string PageBreak = nameof(PageBreak);
			public const string HR = nameof(HR);
			public const string BR = nameof(BR);
			public const string TOC = nameof(TOC);
			public const string H1 = nameof(H1);
			public const string H2 = nameof(H2);
			public const string H3 = nameof(H3);
			public const string H4 = nameof(H4);
			public const string JustifyCenter = nameof(JustifyCenter);
			public const string JustifyFull = nameof(JustifyFull);
			public const string JustifyLeft = nameof(JustifyLeft);
			public const string JustifyRight = nameof(JustifyRight);
			public const string ColorText = nameof(ColorText);
			public const string ColorBg = nameof(ColorBg);
			/// <summary>
			/// Copy, Cut and Paste repeat Main's names with equal values, and TextPaste is a
			/// separate key; the text alias from GetFullUrl is what separates "text@Paste" from
			/// "main@Paste".
			/// </summary>
			public const string Copy = nameof(Copy);
			public const string Cut = nameof(Cut);
			public const string Paste = nameof(Paste);
			public const string Params = nameof(Params);
			public const string TextPaste = nameof(TextPaste);
			/// <summary>
			/// Section layout keys and the row and column keys below are plain identifiers as
			/// strings, e.g. ColumnAfter is "ColumnAfter".
			/// </summary>
			public const string OneSection = nameof(OneSection);
			public const string TwoSections = nameof(TwoSections);
			public const string LeftSection = nameof(LeftSection);
			public const string RightSection = nameof(RightSection);
			public const string ThreeSections = nameof(ThreeSections);
			public const string CentralSection = nameof(CentralSection);
			public const string RowBefore = nameof(RowBefore);
			public const string RowAfter = nameof(RowAfter);
			public const string ColumnBefore = nameof(ColumnBefore);
			public const string ColumnAfter = nameof(ColumnAfter);
			public const string DelRow = nameof(DelRow);
			public const string DelColumn = nameof(DelColumn);

			/// <summary>
			/// Prefixes AliasText, so Text.GetFullUrl(Text.H2) returns "text@H2".
			/// </summary>
			public static string GetFullUrl(string imageKey)
			{
				return string.Format("{0}@{1}", AliasText, imageKey);
			}
		}

		/// <summary>
		/// Unlike the other groups, most Ac keys are lowercase string literals that differ in case
		/// from the field name (Pin is "pin"), so renaming such a field leaves its value unchanged.
		/// </summary>
		public static class Ac
		{
			public const string Pin = "pin";
			public const string Unpin = "unpin";
			public const string Plus_dollar = "plus_dollar";
			public const string Payroll = "payroll";
			/// <summary>
			/// These two are the exception in this group: nameof makes them "TabOff" and "TabOn",
			/// with capitals, while their neighbors are lowercase.
			/// </summary>
			public const string TabOff = nameof(TabOff);
			public const string TabOn = nameof(TabOn);
			public const string Basket = "basket";
			public const string Compliance = "compliance";
			public const string Cran = "cran";
			public const string Helmet = "helmet";
			public const string Todo = "todo";
			public const string Row_security = "row_security";
			public const string Progress = "progress";
			public const string Hat = "hat";
			public const string Flow = "flow";
			public const string Curcles = "curcles";
			public const string Badge = "badge";
			public const string Smartphone = "smartphone";
			public const string Unlock = "unlock";
			public const string Play_circle_filled = "play_circle_filled";
			public const string Play_arrow = "play_arrow";
			public const string Reply = "reply";
			public const string Reply2 = "reply2";
			public const string Code = "code";
			public const string Business = "business";
			public const string Arrow_downwards = "arrow_downwards";
			public const string Arrow_back = "arrow_back";
			public const string Arrow_forward = "arrow_forward";
			public const string Arrow_upwards = "arrow_upwards";
			/// <summary>
			/// Ac.Refresh is "refresh" while Main.Refresh is "Refresh"; moving a button between
			/// groups means changing both the constant and the GetFullUrl it goes through, or the
			/// result mixes them, e.g. "main@refresh".
			/// </summary>
			public const string Refresh = "refresh";
			public const string Sync = "sync";
			public const string Trending_down = "trending_down";
			public const string Taxes = "taxes";
			public const string Power_settings_new = "power_settings_new";
			/// <summary>
			/// Not every literal mirrors its field name: Balance_scale is "balance-scale" with a
			/// hyphen, as are Life_bouy, Rate_review, First_page and Last_page, so a key cannot be
			/// derived by lowercasing the identifier.
			/// </summary>
			public const string Balance_scale = "balance-scale";
			public const string Exit_to_app = "exit_to_app";
			public const string Format_indent_decrease = "format_indent_decrease";
			public const string Format_indent_increase = "format_indent_increase";
			public const string Fullscreen_exit = "fullscreen_exit";
			public const string Fullscreen = "fullscreen";
			public const string Subdirectory_arrow_left = "subdirectory_arrow_left";
			public const string Subdirectory_arrow_right = "subdirectory_arrow_right";
			public const string Swap_horiz = "swap_horiz";
			public const string Close_pane = "close_pane";
			public const string Device_hub = "device_hub";
			public const string Payment = "payment";
			public const string Star = "star";
			public const string Star_border = "star_border";
			public const string Vertical_align_top = "vertical_align_top";
			public const string Access_alarm = "access_alarm";
			public const string Access_time = "access_time";
			public const string Update = "update";
			public const string Calendar = "calendar";
			public const string People = "people";
			public const string Person_add = "person_add";
			public const string Person_outline = "person_outline";
			public const string Person = "person";
			public const string Visibility = "visibility";
			public const string Shopping_cart = "shopping_cart";
			public const string Add_shopping_cart = "add_shopping_cart";
			public const string Filter_list = "filter_list";
			public const string Filter_none = "filter_none";
			public const string No_filter = "no_filter";
			public const string Settings = "settings";
			public const string Notifications = "notifications";
			/// <summary>
			/// Event_note, Date_range, Event_add, Event_available, Event and Insert_invitation are
			/// distinct keys; Ac.Event is "event" in lowercase, unlike Main.Event and
			/// Control.Event, which are "Event".
			/// </summary>
			public const string Event_note = "event_note";
			public const string Date_range = "date_range";
			public const string Event_add = "event_add";
			public const string Event_available = "event_available";
			public const string Event = "event";
			public const string Insert_invitation = "insert_invitation";
			public const string Attach_money = "attach_money";
			public const string Account_balance = "account_balance";
			public const string Banking = "banking";
			public const string Finance = "finance";
			public const string Open_in_new = "open_in_new";
			public const string Approval = "approval";
			public const string New_quote = "new_quote";
			public const string Apps = "apps";
			/// <summary>
			/// Ac.Search is "search" while Main.Search and Control.Search are "Search"; the values
			/// differ in case as well as in the alias GetFullUrl adds.
			/// </summary>
			public const string Search = "search";
			public const string Message = "message";
			public const string Miscellaneous = "miscellaneous";
			public const string Dashboard = "dashboard";
			public const string Picture_as_pdf = "picture_as_pdf";
			public const string Project = "project";
			public const string Content_paste = "content_paste";
			public const string Content_cut = "content_cut";
			public const string More_horiz = "more_horiz";
			public const string More_vert = "more_vert";
			public const string Delete = "delete";
			public const string Delete_forever = "delete_forever";
			public const string Life_bouy = "life-bouy";
			public const string Work = "work";
			public const string Folder_open = "folder_open";
			public const string Extension = "extension";
			public const string Flag = "flag";
			public const string Handshake = "handshake";
			public const string Lock = "lock";
			public const string Markunread = "markunread";
			public const string Email_outline = "email_outline";
			public const string Build = "build";
			public const string Language = "language";
			public const string Translate = "translate";
			public const string Import_contacts = "import_contacts";
			public const string Attach_file = "attach_file";
			public const string Receipt = "receipt";
			public const string Description = "description";
			public const string Insert_drive_file = "insert_drive_file";
			public const string Pie_chart = "pie_chart";
			/// <summary>
			/// Archive and Unarchive are lowercase literals, so Ac.GetFullUrl(Ac.Archive) returns
			/// "ac@archive", while Main.GetFullUrl(Main.Archive) returns "main@Archive".
			/// </summary>
			public const string Archive = "archive";
			public const string Unarchive = "unarchive";
			public const string Menu = "menu";
			public const string Key = "key";
			public const string Details = "details";
			public const string Inquiries = "inquiries";
			public const string Account_details = "account_details";
			public const string Rate_review = "rate-review";
			public const string Security = "security";
			public const string Poll = "poll";
			public const string Local_hotel = "local_hotel";
			public const string Local_shipping = "local_shipping";
			public const string Directions_car = "directions_car";
			public const string Drive_eta = "drive_eta";
			public const string Local_bar = "local_bar";
			public const string Flight = "flight";
			public const string Local_airport = "local_airport";
			public const string Local_offer = "local_offer";
			public const string File_upload = "file_upload";
			public const string Get_app = "get_app";
			public const string Border_color = "border_color";
			public const string Pen_frame = "pen_frame";
			public const string Save = "save";
			public const string Phone_iphone = "phone_iphone";
			public const string First_page = "first-page";
			public const string Last_page = "last-page";
			public const string Done = "done";
			public const string Keyboard_return = "keyboard_return";
			public const string Add = "add";
			/// <summary>
			/// The check box, square and circle keys that follow include filled and outline forms,
			/// each its own literal; Check_box_filled and Check_box are separate values, not one
			/// key with a modifier.
			/// </summary>
			public const string Check_box_outline_blank = "check_box_outline_blank";
			public const string Plus_square = "plus_square";
			public const string Minus_square = "minus_square";
			public const string Check_box = "check_box";
			public const string Check_circle_filled = "check_circle_filled";
			public const string Check_circle = "check_circle";
			public const string Check_circle_circle = "check_circle_circle";
			public const string Remove_circle = "remove_circle";
			public const string Remove_circle_outline = "remove_circle_outline";
			public const string Control_point = "control_point";
			public const string Add_circle = "add_circle";
			public const string Arrow_drop_down_circle = "arrow_drop_down_circle";
			public const string Help_filled = "help_filled";
			public const string Help = "help";
			public const string Cancel = "cancel";
			public const string Skip_previous = "skip_previous";
			public const string Skip_next = "skip_next";
			public const string Watch_later = "watch_later";
			public const string Plus_square_filled = "plus_square_filled";
			public const string Minus_square_filled = "minus_square_filled";
			public const string Check_box_filled = "check_box_filled";
			public const string Minus_circle_filled = "minus_circle_filled";
			public const string Plus_circle_filled = "plus_circle_filled";
			public const string Arrow_drop_down_circle_filled = "arrow_drop_down_circle_filled";
			public const string Cross_filled = "cross_filled";
			public const string Close = "close";
			public const string Mode_edit = "mode_edit";
			public const string Format_list_numbered = "format_list_numbered";
			/// <summary>
			/// Expand_less and Expand_more sit between the keyboard arrow keys but are unrelated
			/// strings; declaration order has no effect on any value.
			/// </summary>
			public const string Keyboard_arrow_left = "keyboard_arrow_left";
			public const string Keyboard_arrow_right = "keyboard_arrow_right";
			public const string Expand_less = "expand_less";
			public const string Keyboard_arrow_up = "keyboard_arrow_up";
			public const string Expand_more = "expand_more";
			public const string Keyboard_arrow_down = "keyboard_arrow_down";
			public const string Info = "info";

			/// <summary>
			/// Prefixes AliasAc, so Ac.GetFullUrl(Ac.Balance_scale) returns "ac@balance-scale"; the
			/// hyphen passes through unchanged because the key is inserted as is.
			/// </summary>
			public static string GetFullUrl(string imageKey)
			{
				return string.Format("{0}@{1}", AliasAc, imageKey);
			}
		}
	}
}
