/*
 * Builds the plugin's AutoCAD ribbon. BuildRibbon registers eight panel factories with
 * ObvovioRibbon, spread over two tabs, and each factory assembles its buttons, toggles and split
 * buttons through CreatePanel, which puts large items first and stacks the rest in rows of three.
 * Every button built through ConfigureButton gets a rendered icon, a help-based tooltip and the
 * one shared RibbonCommandHandler, which sends the button's command string to the active document.
 * Toggles and tooltipped buttons are remembered through weak references, so RefreshToggleStates
 * and RefreshToolTips can update live items without keeping discarded ones alive. BuildRibbon
 * subscribes RefreshToolTips to the training-mode change event once, however often it runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Windows;
using Obvovio.Ui;
using Elrotia.AcadPlugin;
using Elrotia.WPF;
using Strings = global::Resources.StringTable;

namespace AcadPropertyBridge;

internal static partial class RibbonBuilder
{
	/// <summary>
	/// Guards the TrainingChanged subscription so that repeated BuildRibbon calls don't attach
	/// RefreshToolTips again, which would rebuild every tooltip several times per change.
	/// </summary>
	private static bool _trainingHooked;

	/// <summary>
	/// Holds every toggle made by CreateToggle. The references are weak so that toggles the ribbon
	/// drops can still be collected; RefreshToggleStates prunes the dead ones.
	/// </summary>
	private static readonly List<WeakReference<RibbonToggleButton>> Toggles = new List<WeakReference<RibbonToggleButton>>();

	/// <summary>
	/// Each entry keeps a button weakly together with the title, command and fallback text it was
	/// built with, so RefreshToolTips can rebuild its tooltip from the same inputs later.
	/// </summary>
	private static readonly List<(WeakReference<RibbonButton>, string, string, string)> Tipped = new List<(WeakReference<RibbonButton>, string, string, string)>();

	/// <summary>
	/// Creates a new Color on each read. Every panel receives this same value through the AddPanel
	/// local function.
	/// </summary>
	private static Color Accent => Color.FromRgb(76, 141, 255);

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	internal static void BuildRibbon()
	{
		BlockCounter.RegisterSection();
		// The flag is set before subscribing, so the handler is attached at most once per process,
		// even though the panels below are registered on every call.
		if (!_trainingHooked)
		{
			_trainingHooked = true;
			global::Elrotia.WPF.Help.UiState.TrainingChanged += RefreshToolTips;
		}
		// This single-element array is captured by AddPanel and shared by all eight registrations.
		string[] keywords = new string[1] { Strings.StringAt98() };
		// The second argument is the tab. The first five panels go to one tab with orders 200 to
		// 240; the last three go to the other with orders 200, 210 and 230.
		AddPanel(Strings.StringAt144(), Strings.StringAt144(), 200, PrimaryPanel);
		AddPanel(Strings.GetString879(), Strings.StringAt144(), 210, SecondPanel);
		AddPanel(Strings.Zh(), Strings.StringAt144(), 220, ThirdPanel);
		AddPanel(Strings.aEN(), Strings.StringAt144(), 230, FourthPanel);
		AddPanel(Strings.aEn(), Strings.StringAt144(), 240, FifthPanel);
		AddPanel(Strings.aEO(), Strings.StringAt145(), 200, SixthPanel);
		AddPanel(Strings.aEo(), Strings.StringAt145(), 210, SeventhPanel);
		AddPanel(Strings.aEP(), Strings.StringAt145(), 230, EighthPanel);
		// Both callbacks go through RunCommand, so they get the same prefix, suffix and
		// active-document check as ribbon clicks.
		Obvovio.Acad.ObvovioPanel.RegisterDrawing(Strings.StringAt98(), () => RunCommand(Strings.aUK()), () => RunCommand(Strings.aUk()));

		// Prefixes each id with one shared string. The panel is not built here: the lambda calls
		// build(Accent) each time the registry invokes it, producing a fresh panel every time.
		void AddPanel(string id, string tab, int order, Func<Color, RibbonPanel> build)
		{
			Obvovio.Acad.ObvovioRibbon.AddPanel(Strings.aGN() + id, keywords, tab, order, () => build(Accent));
		}
	}

	/// <summary>
	/// A plain string reaches Execute unchanged and is used directly as the command, because it is
	/// not a RibbonButton or split.
	/// </summary>
	private static void RunCommand(string command)
	{
		RibbonCommandHandler.Instance.Execute(command);
	}

	/// <summary>
	/// CreatePanel moves the one large button ahead of the small toggle listed before it. The six
	/// small items before the break form two rows of three, and the four buttons after it form rows
	/// of three and one.
	/// </summary>
	private static RibbonPanel PrimaryPanel(Color color)
	{
		return CreatePanel(Strings.StringAt304(),
			CreateToggle(Strings.aEp(), Strings.aEQ(), Strings.aEq(), Strings.aER(), color, large: false),
			CreateButton(Strings.zX(), Strings.vu(), Strings.aEr(), Strings.qL(), color, large: true),
			CreateSplit(Strings.aES(), Strings.StringAt110(), color,
				CreateButton(Strings.aEs(), Strings.aET(), Strings.aEt(), Strings.aEU(), color),
				CreateButton(Strings.aao(), Strings.aEu(), Strings.aEV(), Strings.Zt(), color),
				CreateButton(Strings.aEv(), Strings.aEW(), Strings.aEw(), Strings.StringAt110(), color),
				CreateButton(Strings.Sv(), Strings.SW(), Strings.aEX(), Strings.qP(), color),
				CreateButton(Strings.aEx(), Strings.SX(), Strings.aEY(), Strings.CachedString406(), color),
				CreateButton(Strings.aEy(), Strings.aEZ(), Strings.aEz(), Strings.aeA(), color),
				CreateButton(Strings.aea(), Strings.aeB(), Strings.aeb(), Strings.aeC(), color),
				CreateButton(Strings.abn(), Strings.aec(), Strings.aeD(), Strings.StringAt254(), color),
				CreateButton(Strings.aed(), Strings.aeE(), Strings.aee(), Strings.zL(), color)),
			CreateButton(Strings.zz(), Strings.zQ(), Strings.aeF(), Strings.qo(), color),
			CreateButton(Strings.aef(), Strings.aeG(), Strings.aeg(), Strings.aeH(), color),
			CreateSplit(Strings.sD(), Strings.ZQ(), color,
				CreateButton(Strings.aeh(), Strings.aeI(), Strings.aei(), Strings.aeJ(), color),
				CreateButton(Strings.aej(), Strings.aeK(), Strings.aek(), Strings.aeL(), color),
				CreateButton(Strings.ael(), Strings.aeM(), Strings.aem(), Strings.aeN(), color)),
			CreateSplit(Strings.aen(), Strings.aeO(), color,
				CreateButton(Strings.aeo(), Strings.aeP(), Strings.aep(), Strings.aeQ(), color),
				CreateButton(Strings.Ou(), Strings.aeq(), Strings.aeR(), Strings.lz(), color),
				CreateButton(Strings.aer(), Strings.aeS(), Strings.aes(), Strings.aeO(), color)),
			new RibbonPanelBreak(),
			CreateButton(Strings.aeT(), Strings.aet(), Strings.aeU(), Strings.ZQ(), color),
			CreateButton(Strings.RU(), Strings.Ru(), Strings.aeu(), Strings.ZK(), color),
			CreateButton(Strings.RV(), Strings.Rv(), Strings.aeV(), Strings.Zl(), color),
			CreateButton(Strings.RY(), Strings.qD(), Strings.aev(), Strings.GetString1095(), color));
	}

	/// <summary>
	/// The first split passes large: true, so CreatePanel places it as the panel's large item. The
	/// remaining three buttons and three splits fill two rows.
	/// </summary>
	private static RibbonPanel SecondPanel(Color color)
	{
		return CreatePanel(Strings.aeW(),
			CreateSplit(Strings.aew(), Strings.aeX(), color, true,
				CreateButton(Strings.aew(), Strings.zY(), Strings.aex(), Strings.aeX(), color),
				CreateButton(Strings.aeY(), Strings.aey(), Strings.aeZ(), Strings.aez(), color),
				CreateButton(Strings.Py(), Strings.ZL(), Strings.aFA(), Strings.qn(), color),
				CreateButton(Strings.pA(), Strings.ZX(), Strings.aFa(), Strings.qn(), color)),
			CreateButton(Strings.rQ(), Strings.zg(), Strings.aFB(), Strings.GetString1051(), color),
			CreateButton(Strings.zm(), Strings.vV(), Strings.aFb(), Strings.zN(), color),
			CreateButton(Strings.aFC(), Strings.zi(), Strings.aFc(), Strings.zJ(), color),
			CreateSplit(Strings.qH(), Strings.qm(), color,
				CreateButton(Strings.zH(), Strings.zh(), Strings.aFD(), Strings.qm(), color),
				CreateButton(Strings.aFd(), Strings.aFE(), Strings.aFe(), Strings.aFF(), color),
				CreateButton(Strings.rw(), Strings.rX(), Strings.aFf(), Strings.aFG(), color),
				CreateButton(Strings.aFg(), Strings.rW(), Strings.aFH(), Strings.aFh(), color)),
			CreateSplit(Strings.aFI(), Strings.qn(), color,
				CreateButton(Strings.aFi(), Strings.aFJ(), Strings.aFj(), Strings.aFK(), color),
				CreateButton(Strings.aFk(), Strings.aFL(), Strings.aFl(), Strings.aFM(), color),
				CreateButton(Strings.aFm(), Strings.aFN(), Strings.aFn(), Strings.aFO(), color),
				CreateButton(Strings.QF(), Strings.aFo(), Strings.aFP(), Strings.zL(), color)),
			CreateSplit(Strings.aFp(), Strings.aeO(), color,
				CreateButton(Strings.aFQ(), Strings.aFq(), Strings.aFR(), Strings.aFr(), color),
				CreateButton(Strings.zn(), Strings.zO(), Strings.aFS(), Strings.zo(), color)));
	}

	/// <summary>
	/// Layout: one large button, then six small ones in two rows, the panel break, and one button
	/// alone in a final row.
	/// </summary>
	private static RibbonPanel ThirdPanel(Color color)
	{
		return CreatePanel(Strings.qh(),
			CreateButton(Strings.zy(), Strings.zZ(), Strings.aFs(), Strings.qN(), color, large: true),
			CreateButton(Strings.SH(), Strings.ZZ(), Strings.aFT(), Strings.Zz(), color),
			CreateButton(Strings.rr(), Strings.zd(), Strings.aFt(), Strings.Zo(), color),
			CreateButton(Strings.SG(), Strings.ze(), Strings.aFU(), Strings.zF(), color),
			CreateButton(Strings.zA(), Strings.za(), Strings.aFu(), Strings.zB(), color),
			CreateButton(Strings.aFV(), Strings.ZY(), Strings.aFv(), Strings.Zj(), color),
			CreateButton(Strings.aFW(), Strings.zC(), Strings.aFw(), Strings.zc(), color),
			new RibbonPanelBreak(),
			CreateButton(Strings.aFX(), Strings.aFx(), Strings.aFY(), Strings.aFy(), color));
	}

	/// <summary>
	/// One large button, followed by a split and two buttons that together fill exactly one row.
	/// </summary>
	private static RibbonPanel FourthPanel(Color color)
	{
		return CreatePanel(Strings.RL(),
			CreateButton(Strings.Xx(), Strings.zR(), Strings.aFZ(), Strings.zr(), color, large: true),
			CreateSplit(Strings.aFz(), Strings.zr(), color,
				CreateButton(Strings.zS(), Strings.zs(), Strings.afA(), Strings.zT(), color),
				CreateButton(Strings.afa(), Strings.Rw(), Strings.afB(), Strings.Zm(), color),
				CreateButton(Strings.afb(), Strings.afC(), Strings.afc(), Strings.qM(), color),
				CreateButton(Strings.zt(), Strings.zU(), Strings.afD(), Strings.zu(), color),
				CreateButton(Strings.YP(), Strings.zP(), Strings.afd(), Strings.zp(), color),
				CreateButton(Strings.RX(), Strings.Rx(), Strings.afE(), Strings.ZN(), color),
				CreateButton(Strings.rz(), Strings.SA(), Strings.afe(), Strings.Zx(), color),
				CreateButton(Strings.afF(), Strings.aff(), Strings.afG(), Strings.StringAt34(), color)),
			CreateButton(Strings.xt(), Strings.zW(), Strings.afg(), Strings.zw(), color),
			CreateButton(Strings.afH(), Strings.afh(), Strings.afI(), Strings.afi(), color));
	}

	/// <summary>
	/// With only a large item, AddRows receives an empty list and adds no row panels.
	/// </summary>
	private static RibbonPanel FifthPanel(Color color)
	{
		return CreatePanel(Strings.afJ(), CreateButton(Strings.afj(), Strings.afK(), Strings.afk(), Strings.afL(), color, large: true));
	}

	/// <summary>
	/// Both the first button and the split are large, so both go before the rows. The two small
	/// buttons share a single row.
	/// </summary>
	private static RibbonPanel SixthPanel(Color color)
	{
		return CreatePanel(Strings.Rf(),
			CreateButton(Strings.afl(), Strings.Zv(), Strings.afM(), Strings.ZW(), color, large: true),
			CreateSplit(Strings.ri(), Strings.GetString877(), color, true,
				CreateButton(Strings.afm(), Strings.afN(), Strings.afn(), Strings.GetString877(), color),
				CreateButton(Strings.afO(), Strings.afo(), Strings.afP(), Strings.afp(), color),
				CreateButton(Strings.afQ(), Strings.TN(), Strings.afq(), Strings.afR(), color),
				CreateButton(Strings.afr(), Strings.TP(), Strings.afS(), Strings.afs(), color)),
			CreateButton(Strings.Tp(), Strings.TQ(), Strings.afT(), Strings.aft(), color),
			CreateButton(Strings.afU(), Strings.TT(), Strings.afu(), Strings.ZW(), color));
	}

	/// <summary>
	/// One large button, then six small buttons in two full rows.
	/// </summary>
	private static RibbonPanel SeventhPanel(Color color)
	{
		return CreatePanel(Strings.afV(),
			CreateButton(Strings.TW(), Strings.Tw(), Strings.afv(), Strings.afW(), color, large: true),
			CreateButton(Strings.afw(), Strings.afX(), Strings.afx(), Strings.afY(), color),
			CreateButton(Strings.afy(), Strings.afZ(), Strings.afz(), Strings.aGA(), color),
			CreateButton(Strings.uV(), Strings.aGa(), Strings.aGB(), Strings.aGb(), color),
			CreateButton(Strings.TV(), Strings.Tv(), Strings.aGC(), Strings.zf(), color),
			CreateButton(Strings.aGc(), Strings.ta(), Strings.aGD(), Strings.aGd(), color),
			CreateButton(Strings.Sr(), Strings.SS(), Strings.aGE(), Strings.aGe(), color));
	}

	/// <summary>
	/// One large button and two small ones in a row, then the panel break and one more button in
	/// its own row.
	/// </summary>
	private static RibbonPanel EighthPanel(Color color)
	{
		return CreatePanel(Strings.aGF(),
			CreateButton(Strings.aGf(), Strings.aGG(), Strings.aGg(), Strings.GetString1082(), color, large: true),
			CreateButton(Strings.aGH(), Strings.aGh(), Strings.aGI(), Strings.aGi(), color),
			CreateButton(Strings.aGJ(), Strings.TU(), Strings.aGj(), Strings.StringAt246(), color),
			new RibbonPanelBreak(),
			CreateButton(Strings.aGK(), Strings.aGk(), Strings.aGL(), Strings.StringAt272(), color));
	}

	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	public static void RefreshToggleStates()
	{
		try
		{
			// Dead references are dropped first. The loop still checks TryGetTarget, because a
			// target can be collected between the prune and the read.
			Toggles.RemoveAll((p0) => !p0.TryGetTarget(out var _));
			foreach (WeakReference<RibbonToggleButton> reference in Toggles)
			{
				if (reference.TryGetTarget(out RibbonToggleButton toggle))
				{
					bool isChecked;
					// Toggles whose command differs from this string follow the PaletteSet's
					// visibility; the one matching it follows ObvovioPalette instead.
					if ((string)toggle.CommandParameter != Strings.aGl())
					{
						Autodesk.AutoCAD.Windows.PaletteSet set = PaletteCommands.Set;
						// A palette set that has not been created reads as unchecked.
						isChecked = set != null && set.Visible;
					}
					else
					{
						isChecked = ObvovioPalette.IsVisible;
					}
					toggle.IsChecked = isChecked;
				}
			}
		}
		catch
		{
		}
	}

	/// <summary>
	/// Only the first RibbonPanelBreak splits the panel. Items after it, including large ones and
	/// any later breaks, all go through AddRows as ordinary row items.
	/// </summary>
	private static RibbonPanel CreatePanel(string title, params RibbonItem[] items)
	{
		RibbonPanelSource source = new RibbonPanelSource
		{
			Title = title
		};
		// FindIndex returns -1 when there is no break, and then the whole array counts as the
		// first part.
		int num = Array.FindIndex(items, (RibbonItem i) => i is RibbonPanelBreak);
		RibbonItem[] array = ((num < 0) ? items : items.Take(num).ToArray());
		// Large items are added before any row, so they end up leftmost no matter where they were
		// listed.
		foreach (RibbonItem item in array.Where((RibbonItem i) => i.Size == RibbonItemSize.Large))
		{
			source.Items.Add(item);
		}
		AddRows(array.Where((RibbonItem i) => i.Size != RibbonItemSize.Large));
		if (num >= 0)
		{
			// A new break is inserted here; the caller's break instance is skipped by Skip(num +
			// 1) and never added.
			source.Items.Add(new RibbonPanelBreak());
			AddRows(items.Skip(num + 1));
		}
		return new RibbonPanel
		{
			Source = source
		};

		// Groups items into row panels of up to three, with a RibbonRowBreak between neighbours so
		// they stack. For example, seven items give rows of 3, 3 and 1; an empty list adds
		// nothing.
		void AddRows(IEnumerable<RibbonItem> rowItems)
		{
			List<RibbonItem> list = rowItems.ToList();
			for (int start = 0; start < list.Count; start += 3)
			{
				RibbonRowPanel row = new RibbonRowPanel();
				for (int k = start; k < Math.Min(start + 3, list.Count); k++)
				{
					if (k > start)
					{
						row.Items.Add(new RibbonRowBreak());
					}
					row.Items.Add(list[k]);
				}
				source.Items.Add(row);
			}
		}
	}

	private static RibbonButton CreateButton(string title, string command, string tooltip, string img, Color c, bool large = false)
	{
		return ConfigureButton(new RibbonButton(), title, command, tooltip, img, c, large);
	}

	/// <summary>
	/// Unlike CreateButton, this defaults to large, which is why PrimaryPanel passes large: false
	/// explicitly.
	/// </summary>
	private static RibbonToggleButton CreateToggle(string title, string command, string tooltip, string img, Color c, bool large = true)
	{
		return TrackToggle(ConfigureButton(new RibbonToggleButton(), title, command, tooltip, img, c, large));
	}

	/// <summary>
	/// Toggles must pass through here to be updated by RefreshToggleStates.
	/// </summary>
	private static RibbonToggleButton TrackToggle(RibbonToggleButton tb)
	{
		Toggles.Add(new WeakReference<RibbonToggleButton>(tb));
		return tb;
	}

	private static RibbonSplitButton CreateSplit(string title, string img, Color c, params RibbonButton[] items)
	{
		return CreateSplit(title, img, c, false, items);
	}

	/// <summary>
	/// Needs at least one item, because items[0] is read without a check. The split itself gets no
	/// CommandParameter or handler; Execute resolves a split to its Current child.
	/// </summary>
	private static RibbonSplitButton CreateSplit(string title, string img, Color c, bool large, params RibbonButton[] items)
	{
		RibbonSplitButton ribbonSplitButton = new RibbonSplitButton();
		ribbonSplitButton.Text = title;
		ribbonSplitButton.ShowText = true;
		ribbonSplitButton.ShowImage = true;
		ribbonSplitButton.Image = CreateIcon(img, c, 16);
		ribbonSplitButton.LargeImage = CreateIcon(img, c, 32);
		ribbonSplitButton.Size = (large ? RibbonItemSize.Large : RibbonItemSize.Standard);
		ribbonSplitButton.Orientation = (large ? System.Windows.Controls.Orientation.Vertical : System.Windows.Controls.Orientation.Horizontal);
		ribbonSplitButton.IsSplit = true;
		// Keeps Current in step with the chosen child, which is the item Execute falls back to
		// when given the split.
		ribbonSplitButton.IsSynchronizedWithCurrentItem = true;
		ribbonSplitButton.ListStyle = RibbonSplitButtonListStyle.List;
		ribbonSplitButton.ResizeStyle = (large ? RibbonItemResizeStyles.None : RibbonItemResizeStyles.HideText);
		RibbonSplitButton val = ribbonSplitButton;
		RibbonButton[] array = items;
		foreach (RibbonButton item in array)
		{
			// Children are forced to standard, horizontal layout whatever size they were built
			// with. They keep the command and tooltip that ConfigureButton gave them.
			item.Size = RibbonItemSize.Standard;
			item.Orientation = System.Windows.Controls.Orientation.Horizontal;
			val.Items.Add(item);
		}
		val.Current = items[0];
		return val;
	}

	/// <summary>
	/// Generic so that CreateToggle gets its RibbonToggleButton type back and can pass it to
	/// TrackToggle.
	/// </summary>
	private static T ConfigureButton<T>(T b, string title, string command, string tooltip, string img, Color c, bool large) where T : RibbonButton
	{
		b.Text = title;
		b.ShowText = true;
		b.ShowImage = true;
		b.Image = CreateIcon(img, c, 16);
		b.LargeImage = CreateIcon(img, c, 32);
		b.Size = (large ? RibbonItemSize.Large : RibbonItemSize.Standard);
		b.Orientation = (large ? System.Windows.Controls.Orientation.Vertical : System.Windows.Controls.Orientation.Horizontal);
		b.ResizeStyle = (large ? RibbonItemResizeStyles.None : RibbonItemResizeStyles.HideText);
		b.ToolTip = CreateToolTip(title, command, tooltip);
		// Dead entries are removed only once the list holds more than 2000. Until then it grows
		// with every button built, including each time a panel factory runs again.
		if (Tipped.Count > 2000)
		{
			Tipped.RemoveAll((p0) => !p0.Item1.TryGetTarget(out var _));
		}
		Tipped.Add((new WeakReference<RibbonButton>(b), title, command, tooltip));
		// This string is what RibbonCommandHandler.Execute reads, and what RefreshToggleStates
		// compares.
		b.CommandParameter = command;
		b.CommandHandler = RibbonCommandHandler.Instance;
		return b;
	}

	/// <summary>The outline icon of that name (Obvovio.Ui.Controls.IconSet) stroked in the panel colour; blank when the set has no such icon.</summary>
	private static ImageSource CreateIcon(string img, Color c, int size)
	{
		DrawingVisual visual = new DrawingVisual();
		using (DrawingContext dc = visual.RenderOpen())
		{
			// Icon geometry uses a 24-unit grid, scaled to the target size: 16 gives a factor of
			// about 0.667 and 32 about 1.333. The 1.6 stroke scales with it, to roughly 1.07 and
			// 2.13 pixels.
			if (Obvovio.Ui.Controls.IconSet.Get(img) is Geometry g)
			{
				dc.PushTransform(new ScaleTransform(size / 24.0, size / 24.0));
				dc.DrawGeometry(null, new Pen(new SolidColorBrush(c), 1.6) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round }, g);
				dc.Pop();
			}
		}
		// At 96 DPI the bitmap's pixel size equals size. Freezing makes it immutable, so WPF can
		// share it across threads.
		System.Windows.Media.Imaging.RenderTargetBitmap bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
		bitmap.Render(visual);
		bitmap.Freeze();
		return bitmap;
	}

	/// <summary>
	/// Uses command help when an entry exists. In training mode it also adds expanded content, but
	/// only when that text is non-empty. Otherwise it falls back to the plain tooltip text passed
	/// in.
	/// </summary>
	private static RibbonToolTip CreateToolTip(string title, string command, string fallback)
	{
		try
		{
			HelpEntry helpEntry = global::Elrotia.WPF.Help.CommandHelp.Get(command);
			if (helpEntry != null)
			{
				bool training = global::Elrotia.WPF.Help.UiState.Training;
				RibbonToolTip ribbonToolTip = new RibbonToolTip
				{
					Title = title,
					Content = global::Elrotia.WPF.Help.CommandHelp.Short(helpEntry, training)
				};
				ribbonToolTip.Command = command;
				RibbonToolTip ribbonToolTip2 = ribbonToolTip;
				if (training)
				{
					string text = global::Elrotia.WPF.Help.CommandHelp.Expanded(helpEntry);
					if (text != null && text.Length > 0)
					{
						ribbonToolTip2.ExpandedContent = text;
					}
				}
				return ribbonToolTip2;
			}
		}
		catch (Exception exception)
		{
			// After logging, control falls through to the fallback tooltip, so a help failure
			// never leaves a button without one.
			Dbg.Error(Strings.aGM() + command, exception);
		}
		RibbonToolTip ribbonToolTip3 = new RibbonToolTip
		{
			Title = title,
			Content = fallback
		};
		ribbonToolTip3.Command = command;
		return ribbonToolTip3;
	}

	/// <summary>
	/// Rebuilds every live button's tooltip from its stored inputs, using the training state at the
	/// time of the call. A failure on one button is ignored so the rest still update.
	/// </summary>
	private static void RefreshToolTips()
	{
		Tipped.RemoveAll((p0) => !p0.Item1.TryGetTarget(out var _));
		foreach (var (reference, title, command, tooltip) in Tipped)
		{
			if (reference.TryGetTarget(out RibbonButton target))
			{
				try
				{
					target.ToolTip = CreateToolTip(title, command, tooltip);
				}
				catch
				{
				}
			}
		}
	}

	/// <summary>
	/// One shared instance handles every button, every split and RunCommand, so command dispatch
	/// lives in one place.
	/// </summary>
	private sealed class RibbonCommandHandler : ICommand
	{
		public static readonly RibbonCommandHandler Instance = new RibbonCommandHandler();

		/// <summary>
		/// A command in this set gets the StringAt23 prefix; any other command gets StringAt163.
		/// </summary>
		private static readonly HashSet<string> KeepsSelection = new HashSet<string>
		{
			Strings.aeS(),
			Strings.aFJ(),
			Strings.aFL(),
			Strings.aFN(),
			Strings.Ru(),
			Strings.ZO(),
			Strings.Zp(),
			Strings.ZR(),
			Strings.aEW(),
			Strings.Rw(),
			Strings.Rv(),
			Strings.SA(),
			Strings.Rx(),
			Strings.zP(),
			Strings.qD(),
			Strings.aeM(),
			Strings.aeP(),
			Strings.ZY(),
			Strings.aFx(),
			Strings.zg(),
			Strings.za(),
			Strings.zC()
		};

		/// <summary>
		/// The accessors do nothing because CanExecute never changes; it always returns true.
		/// </summary>
		public event EventHandler CanExecuteChanged
		{
			add
			{
			}
			remove
			{
			}
		}

		public bool CanExecute(object parameter)
		{
			return true;
		}

		/// <summary>
		/// Accepts a split, a button or a raw string. A split resolves to Current, or else its
		/// first item, then to that button's CommandParameter. A missing command or no active
		/// document makes the call do nothing.
		/// </summary>
		public void Execute(object parameter)
		{
			if (parameter is RibbonSplitButton split)
			{
				parameter = split.Current ?? split.Items.FirstOrDefault();
			}
			string command = (parameter as RibbonButton)?.CommandParameter as string ?? parameter as string;
			Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
			if (string.IsNullOrEmpty(command) || document == null)
			{
				return;
			}
			string prefix = KeepsSelection.Contains(command) ? Strings.StringAt23() : Strings.StringAt163();
			// The arguments ask AutoCAD to activate the document, not to wrap up an inactive one,
			// and to echo the command. The StringAt46 suffix is always appended.
			document.SendStringToExecute(prefix + command + Strings.StringAt46(), true, false, true);
		}
	}
}
