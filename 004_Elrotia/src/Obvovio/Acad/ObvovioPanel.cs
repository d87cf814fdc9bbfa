/*
 * Builds the shared ribbon panels and palette service pages for every plugin loaded into the
 * AutoCAD process, and sends button clicks to commands registered per section. Each plugin calls
 * Register, and optionally RegisterDrawing, to put its actions and page addresses into one
 * dictionary kept in AppDomain data. Any assembly that reads the same slot in the domain gets that
 * same dictionary. Button handlers look up the entry for Sections.Current and pass failures to
 * ErrorJournal. Create, CreateCommon and CreateLook build the panels from the Button, Compact and
 * Row helpers. Every tooltip is recorded so that Retip can rebuild them all when TrainingMode
 * changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Autodesk.Windows;
using Obvovio.Core.Licensing;
using Obvovio.Core.Support;
using Obvovio.Ui;

namespace Obvovio.Acad;

/// <summary>
/// لوحات الشريط المشتركة بين البرامج: الأقسام والصفحات والخدمات والاستعراض.
/// </summary>
public static partial class ObvovioPanel
{
    /// <summary>
    /// Name of the AppDomain data slot that holds the shared command store; code reading a
    /// different name would get a separate store.
    /// </summary>
    private const string Slot = "OBVOVIO.ObvovioPanel.v1";
    /// <summary>
    /// Makes sure the license-change handler below is attached only once for this class, however
    /// many sections call Register.
    /// </summary>
    private static bool _watching;

    /// <summary>
    /// Create and CreateCommon both give their panel this Id, so the two panels carry the same
    /// identifier.
    /// </summary>
    public const string PanelId = "OBVOVIO_PANEL";

    // أوامر كل قسم، محفوظة في بيانات نطاق التطبيق فيشترك فيها كل برنامج محمَّل.
    private static Dictionary<string, Dictionary<string, object>> Store
    {
        get
        {
            // typeof(AppDomain) is the same Type object for every assembly in the domain, so two
            // loaders reaching this getter at once cannot each create a dictionary and overwrite
            // each other.
            lock (typeof(AppDomain))
            {
                // A slot that is empty, or that holds a value of any other type, is replaced by a
                // fresh dictionary.
                if (AppDomain.CurrentDomain.GetData(Slot) is Dictionary<string, Dictionary<string, object>> made) return made;
                made = new Dictionary<string, Dictionary<string, object>>();
                AppDomain.CurrentDomain.SetData(Slot, made);
                return made;
            }
        }
    }

    /// <summary>يسجّل البرنامج أوامره أمام قسمه الذي تختاره اللوحة (بارامترات، تعبئة المكتبة، التوصية).</summary>
    public static void Register(string section, Action parameters, string libraryPage, string referencePage)
    {
        // The outer store is keyed by section name and each inner dictionary by a Keys constant;
        // the service entries point at this assembly's own handlers, and null page addresses are
        // stored as empty strings so Page treats them as unregistered.
        var owned = new Dictionary<string, object>
        {
            [Keys.Parameters] = parameters,
            [Keys.Library] = libraryPage ?? "",
            [Keys.Reference] = referencePage ?? "",
            [Keys.Key] = (Action)ShowLicense,
            [Keys.Feedback] = (Action)ShowFeedback,
            [Keys.Update] = (Action)CheckUpdates,
            [Keys.Label] = (Func<string>)LicenseLabel,
            [Keys.Chat] = (Action)OpenChat
        };
        // The store dictionary itself is the lock for every read and write of its entries in this
        // class.
        lock (Store)
        {
            // أوامر الرسم قد تُسجَّل قبل البرنامج نفسه فتُنقل إلى تسجيله
            if (Store.TryGetValue(section, out var keep))
                foreach (var k in new[] { Keys.DrawingTexts, Keys.DrawingStandard }) if (keep.TryGetValue(k, out var v)) owned[k] = v;
            // Assigning the entry replaces any earlier registration of the same section, so the
            // last caller wins; only the two drawing keys copied above survive.
            Store[section] = owned;
        }
        // Gives Sections the license text, the license window, an unlock test that passes only in
        // the Active state, and a request action bound to this section name.
        Sections.SetLock(section, () => LicenseWindow.StateText(LicenseManager.Current), ShowLicense,
            () => LicenseManager.Current.State == LicenseState.Active, () => RequestBuild(section));
        Sections.SetBuild(section, BuildText());
        if (!_watching)
        {
            _watching = true;
            // After this, any license change asks Sections to re-evaluate every section's lock,
            // not only the one registered here.
            LicenseManager.Changed += _ => Sections.LocksChanged();
        }
    }

    // نصّ التركيب: تاريخ ملف الإضافة، ومعه رقم الإصدار في الإصدار الخامس.
    private static string BuildText()
    {
        try
        {
            // The build date is the write time of this assembly's file, formatted without leading
            // zeros on month and day.
            var when = File.GetLastWriteTime(typeof(ObvovioPanel).Assembly.Location)
                .ToString("yyyy/M/d");
            var version = LicenseManager.AppVersion;
            // Only an AppVersion that starts with "v5." adds the version text in front; any
            // exception along the way makes the whole build text an empty string.
            return version.StartsWith("v5.", StringComparison.Ordinal)
                ? LicenseManager.VersionText + " · تركيب " + when
                : "تركيب " + when;
        }
        catch { return ""; }
    }

    /// <summary>طلب الجزء المقفل: نموذج بلاغ مُعبّأ باسم الجزء.</summary>
    private static void RequestBuild(string section)
    {
        // The feedback window gets no screenshot (null), unlike ShowFeedback, and is prefilled
        // with the section's description.
        Ask.ShowModal(new FeedbackWindow(null)
            .Prefill("هذا الجزء: " + Sections.Description(section) + "\n\n"));
    }

    /// <summary>
    /// Reads a value for the current section; if that section has no entry, it falls back to
    /// whichever entry the dictionary yields first; an empty store or a missing key gives null.
    /// </summary>
    private static object? Stored(string key)
    {
        lock (Store)
        {
            var cur = Sections.Current;
            Dictionary<string, object>? items = null;
            if (Store.TryGetValue(cur, out var own)) items = own;
            else items = Store.Values.FirstOrDefault();
            return items != null && items.TryGetValue(key, out var v) ? v : null;
        }
    }

    private static void Run(string key, string what)
    {
        // A missing key, or a value that is not an Action, does nothing at all; only exceptions
        // thrown by the action are reported, tagged with the what label.
        try { (Stored(key) as Action)?.Invoke(); }
        catch (Exception ex) { ErrorJournal.Report("تعذّر فتح " + what, ex); }
    }

    // ===== أوامر الرسم لكل قسم =====
    public static void RegisterDrawing(string section, Action? texts, Action? standard)
    {
        lock (Store)
        {
            // Creates the section entry if it is absent, so drawing commands can exist before
            // Register runs and be carried over by it; a null argument removes the existing key.
            if (!Store.TryGetValue(section, out var owned)) Store[section] = owned = new Dictionary<string, object>();
            if (texts != null) owned[Keys.DrawingTexts] = texts; else owned.Remove(Keys.DrawingTexts);
            if (standard != null) owned[Keys.DrawingStandard] = standard; else owned.Remove(Keys.DrawingStandard);
        }
        // Runs after the lock is released, so any handler that reads the store through HasDrawing
        // does not run while this method holds the lock.
        Sections.LocksChanged();
    }

    private static bool HasDrawing(string key)
    {
        // Unlike Stored, there is no fallback to another section here: a drawing command counts
        // only if the current section registered it.
        lock (Store) return Store.TryGetValue(Sections.Current, out var own) && own.ContainsKey(key);
    }

    private static void DrawingRun(string key, string what)
    {
        Action? act;
        // The action is taken out under the lock but invoked outside it, so a long-running drawing
        // command does not keep other store calls waiting.
        lock (Store) act = Store.TryGetValue(Sections.Current, out var own) && own.TryGetValue(key, out var v) ? v as Action : null;
        if (act == null)
        {
            Ask.Info("dalnonix للتحكّم", $"«{what}» لا يخصّ هذا الجزء.\n" +
                                  $"الجزء المختار هو «{Sections.Title(Sections.Current)}». أمر الرسم لهذا الجزء غير مسجَّل؛ اختر الجزء الذي تعمل فيه" +
                                  " في بطاقة التحكّم.");
            return;
        }
        try { act(); }
        catch (Exception ex) { ErrorJournal.Report("تعذّر فتح " + what, ex); }
    }

    // ===== الأوامر العامّة =====
    public static void ProjectNow()
    {
        // Nothing happens when there is no active document; the trailing space submits the
        // command, and the flags ask to activate the document, not wrap up inactive documents, and
        // not echo the command.
        try { Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.SendStringToExecute("ELANACTIVATE ", true, false, false); }
        catch (Exception ex) { ErrorJournal.Report("فتح أمر «تفعيل الأمر النشط» لم يكتمل", ex); }
    }
    public static void TextsNow() => DrawingRun(Keys.DrawingTexts, "ضبط نصوص الرسم");
    public static void StandardNow() => DrawingRun(Keys.DrawingStandard, "تجهيز المخطط حسب معايير الشركة");
    public static void ColorsNow()
    {
        try { Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.SendStringToExecute("ELKVIEW ", true, false, false); }
        catch (Exception ex) { ErrorJournal.Report("عرض الألوان (ELKVIEW) لم يكتمل", ex); }
    }

    /// <summary>
    /// Parameters, FeedbackNow, KeyNow, UpdateNow and ChatNow go through Run and so through
    /// Stored's fallback; Library and Reference go through Page.
    /// </summary>
    public static void Parameters() => Run(Keys.Parameters, "إدارة باراميترات الجزء");
    public static void Library() => Page(Keys.Library, "المكتبة الحالية");
    public static void Reference() => Page(Keys.Reference, "التوصية والترميز");
    public static void FeedbackNow() => Run(Keys.Feedback, "البلاغ");
    public static void KeyNow() => Run(Keys.Key, "إظهار مفتاح الترخيص");
    public static void UpdateNow() => Run(Keys.Update, "التحقّق من تحديثات الإضافة");
    public static void ChatNow() => Run(Keys.Chat, "فتح محادثة الدعم");

    private static void Page(string key, string what)
    {
        // A value that is not a string, or an empty string, counts as no page; the message names
        // the current section's title so the user can pick the right one.
        var url = Stored(key) as string ?? "";
        if (url.Length == 0)
        {
            Ask.Info("dalnonix للتحكّم", $"«{what}» لا يخصّ هذا الجزء.\n" +
                                      $"الجزء المختار هو «{Sections.Title(Sections.Current)}». صفحته غير مسجَّلة؛ اختر الجزء الذي تعمل فيه" +
                                      " في بطاقة التحكّم.");
            return;
        }
        SectionPalette.Show(url);
    }

    /// <summary>استعادة اللوحة التي أخفاها المستخدم، وإظهار اللوحة في وضع محفوظ لا يأخذ عرض الشاشة كلّه.</summary>
    public static void DefaultWindows()
    {
        try
        {
            // Returns silently when SectionPalette has no palette set yet.
            var set = SectionPalette.Set;
            if (set == null) return;
            set.Visible = true;
            // افتحها مثبّتة على اليمين لا طافية.
            set.Dock = Autodesk.AutoCAD.Windows.DockSides.Right;
            // عرض معقول وارتفاع لا يقلّ عن 600
            set.Size = new System.Drawing.Size(452, Math.Max(600, set.Size.Height));
        }
        catch (Exception ex) { ErrorJournal.Report("تعذّر رسم واجهة اللوحة", ex); }
    }

    public static void ToggleTraining() => TrainingMode.Enabled = !TrainingMode.Enabled;

    /// <summary>«عن البرنامج»: البرامج المحمَّلة بإصداراتها وإجازاتها، والأجزاء الظاهرة.</summary>
    public static void About()
    {
        try
        {
            var lines = new List<string> { "برنامج dalnonix", "" };
            List<Dictionary<string, object>> owneds;
            // Distinct compares the dictionaries by reference, so a plugin that registered two
            // sections still shows up twice here; the label Distinct below removes that duplicate.
            lock (Store) owneds = Store.Values.Distinct().ToList();
            // سطر تعريف كل برنامج مسجَّل، بلا تكرار.
            foreach (var n in owneds.Select(o => (o.TryGetValue(Keys.Label, out var label) ? label as Func<string> : null)?.Invoke() ?? "")
                .Where(n => n.Length > 0).Distinct())
                lines.Add(n);
            lines.Add("");
            lines.Add("الأجزاء: " + string.Join("، ", Sections.Visible.Select(Sections.Description)) + "\n\n");
            Ask.Info("عن البرنامج", string.Join("\n", lines));
        }
        catch (Exception ex) { ErrorJournal.Report("«عن البرنامج» تعذّر فتحه", ex); }
    }

    private static void ShowLicense()
    {
        Ask.ShowModal(new LicenseWindow());
    }

    private static void ShowFeedback()
    {
        // The screenshot is captured before the window opens, so it shows the main window as the
        // user left it.
        Ask.ShowModal(new FeedbackWindow(ScreenShot.CaptureMainWindow()));
    }

    private static void OpenChat()
    {
        var url = "";
        // Any exception from ChatUrl leaves the address empty, so it ends in the same message as
        // an unset address.
        try { url = FeedbackClient.ChatUrl(); } catch { }
        if (url.Length > 0) ObvovioWindow.OpenUrl(url);
        else Ask.Info("المحادثة", "رابط محادثة الدعم غير مضبوط.");
    }

    /// <summary>سطر التعريف بالبرنامج وإصداره وحالة إجازته، يُعرَض في «عن البرنامج».</summary>
    private static string LicenseLabel()
    {
        var status = LicenseManager.Current;
        // When LicenseConfig.Required is false the license state is not consulted at all;
        // otherwise an allowed license shows a fixed note and any other state shows
        // status.Message.
        return ModuleData.Name + " · " + LicenseManager.VersionText
            + (LicenseConfig.Required ? " · " + (status.Allowed ? "إجازة سارية" : status.Message) : " · بلا قفل")
            + "\n\n";
    }

    /// <summary>يبحث عن أحدث إصدار في الخلفية ثم يعرض النتيجة على خيط الواجهة.</summary>
    private static void CheckUpdates()
    {
        // The dispatcher of the calling thread is captured here because inside Task.Run
        // CurrentDispatcher would belong to a pool thread; the name and version are read up front
        // for the same reason.
        var ui = Dispatcher.CurrentDispatcher;
        var name = ModuleData.Name;
        var mine = LicenseManager.AppVersion;
        Task.Run(() =>
        {
            ReleaseInfo? latest = null;
            // A failed lookup and a missing release both leave latest null, so the user sees the
            // same could-not-check message for either.
            try { latest = UpdateCheck.Latest(); } catch { }
            ui.BeginInvoke(new Action(() =>
            {
                try
                {
                    if (latest == null)
                        Ask.Info("فحص التحديثات", "تعذّر التحقّق من تحديثات «" + name + "». حاول لاحقاً.");
                    else if (UpdateCheck.IsNewer(latest.Version, mine))
                        Ask.ShowModal(new UpdateWindow(latest));
                    else
                        Ask.Info("فحص التحديثات", "«" + name + "» محدَّث: الإصدار " + LicenseManager.VersionText + " هو الأحدث.");
                }
                catch (Exception ex) { ErrorJournal.Report("فحص التحديثات لم يكتمل", ex); }
            }));
        });
    }

    /// <summary>لوحة البرنامج: زرّ الواجهة الموحَّدة، زرّ الأقسام، صفّا الصفحات، ثم صفّ الخدمات.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static RibbonPanel Create()
    {
        // Per-plugin panel: one SectionRibbon button in place of the per-section toggle buttons,
        // and the service row without the chat button.
        var source = new RibbonPanelSource { Title = "dalnonix للتحكّم", Id = PanelId };

        source.Items.Add(Button("واجهة الشريط والواجهة الموحَّدة", "الشريط الحالي والواجهة الموحَّدة في لوحة واحدة",
            "لوحة واحدة تجمع تبويبات الشريط (dalnonix للتحكّم، التوريد، الكابلات) مع الواجهة الموحَّدة.\n\nخياران: الشريط أو الواجهة. تغيّر القسم الفعّال في الشريط يُحدّث لغة الواجهة أيضاً، فتبقى التي تراها مطابقة لما سيبني عليه الأمر",
            "icons/wiring_32x32.png", SectionPalette.Toggle));

        source.Items.Add(SectionRibbon.Button());

        source.Items.Add(Row(new RibbonItem[] {
            Compact("باراميترات الجزء", "باراميترات الجزء: الإعداد الذي يتغيّر من مشروع إلى مشروع",
                "إدارة باراميترات الجزء الفعّال:\nالنماذج والكابلات والبلوكات والأشرطة وخدمتها،\nوضبطها للمشروع والملف الفعّالين.\n\nاختر الجزء في بطاقة التحكّم أوّلاً.",
                "icons/customize_32x32.png", Parameters),
            Compact("المكتبة الحالية", "فتح مكتبة كتالوج الأدوات الحالية",
                "فتح صفحة مكتبة كتالوج الأدوات الحالية",
                "icons/web1_32x32.png", Library),
            Compact("التوصية والترميز", "صفحة التوصية والترميز: كتالوجات التوصيل",
                "صفحة التوصية والترميز — كتالوجات TDCC وKEXIA وCodification.",
                "icons/csv_32x32.png", Reference)
        }));

        source.Items.Add(Row(new RibbonItem[] {
            Compact("صفحة البرامج", "صفحة البرامج",
                "صفحة البرامج باللغة التي يختارها اللسان.",
                "icons/customize_32x32.png", PropertyPalette.ShowOrHide),
            Compact("مشروع dalnonix", "مشروع dalnonix: تحضير جاهز لتشغيل الأوامر",
                "مشروع dalnonix يضبط الملفات والمسارات والنصوص والأنماط…\nقبل تشغيل الأوامر في المشروع.",
                "icons/project_start_32x32.png", ProjectNow),
            Compact("بلاغ عطل", "إبلاغ بعطل في الجزء الفعّال",
                "فتح نموذج البلاغ مع صورة من الشاشة.",
                "icons/conversation_32x32.ico", FeedbackNow)
        }));

        // Items after the panel break go into the panel's slide-out area, so the service row stays
        // hidden until the panel is expanded.
        source.Items.Add(new RibbonPanelBreak());
        source.Items.Add(Row(false));
        return new RibbonPanel { Source = source };
    }

    /// <summary>شريط «استعراض»: طبقات العرض، ونصوص الرسم وتجهيز المخطط لمن سجّل أوامرهما.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static RibbonPanel CreateLook()
    {
        var source = new RibbonPanelSource { Title = "استعراض", Id = "OBVOVIO_PANEL_LOOK" };
        // Kept in variables so Refresh can switch their enabled state later.
        var texts = Compact("ضبط نصوص الرسم", "تجهيز ارتفاع النصوص في بداية الكابل ونهايته",
            "ضبط نصوص الرسم للكابلات: تعيين الطول القياسي في بداية الكابل ونهايته والتكبيرات عبر كل الكنترلات..",
            "icons/title_text.png", TextsNow);
        var standard = Compact("تجهيز المخطط حسب معايير الشركة", "تجهيز المخطط حسب معايير الشركة",
            "استخدام مخطط الشركة في الرسومات:\nإدراج اسم المشروع والتاريخ واسم الشركة من صفحة «صور وجداول» في الإعدادات.",
            "icons/stand.png", StandardNow);
        source.Items.Add(Row(new RibbonItem[] {
            Compact("طبقات العرض", "أنماط العرض وتجميد طبقاتها بضغطة واحدة", "أنماط العرض وتجميد طبقاتها بضغطة واحدة", "icons/show_32x32.png", ColorsNow),
            texts,
            standard
        }));

        // Enables each drawing button only when the current section registered that command,
        // because DrawingRun would otherwise show its not-registered message.
        void Refresh()
        {
            try
            {
                texts.IsEnabled = HasDrawing(Keys.DrawingTexts);
                standard.IsEnabled = HasDrawing(Keys.DrawingStandard);
            }
            catch { /* واجهة غير مرسومة الآن */ }
        }
        Refresh();
        // Refresh runs once now and again on every section change and every lock change.
        Sections.Subscribe(_ => Refresh());
        Sections.SubscribeLocks(Refresh);
        return new RibbonPanel { Source = source };
    }

    /// <summary>صفّ الخدمات: المفتاح، التحديثات، إعادة العرض، وضع الاستعداد، والمحادثة في الصفّ الموسَّع، ثم «عن البرنامج».</summary>
    private static RibbonRowPanel Row(bool advanced)
    {
        var all = new System.Collections.Generic.List<RibbonItem>
        {
            Compact("المفتاح", "عرض مفتاح/ترخيص الجزء الفعّال",
                "عرض مفتاح/ترخيص الجزء الفعّال",
                "icons/lock_32x32.ico", KeyNow),
            Compact("فحص التحديثات", "التحقّق من تحديثات الإضافة",
                "التحقّق من تحديثات الإضافة — يطابق الإصدار المنشور في دلائلنا",
                "icons/update_32x32.ico", UpdateNow),
            Compact("إعادة عرض اللوحات الأساسية", "إعادة عرض اللوحات الأساسية",
                "إعادة عرض اللوحات الأساسية",
                "icons/try_icon_32x32.ico", DefaultWindows),
            TrainingButton()
        };
        // The chat button is added only to the advanced row, which CreateCommon uses; Create
        // passes false.
        if (advanced) all.Add(Compact("المحادثة", "فتح محادثة سند العمل عبر dalnera",
            "فتح محادثة سند العمل عبر dalnera",
            "icons/conversation_32x32.ico", ChatNow));
        all.Add(Compact("عن البرنامج", "رقم النسخة وگتگ البرنامج",
            "رقم النسخة وگتگ البرنامج",
            "icons/info.ico", About));
        // The About button is always last, after the optional chat button.
        return Row(all.ToArray());
    }

    /// <summary>صفّ من أزرار يفصل بينها كسر سطر.</summary>
    private static RibbonRowPanel Row(params RibbonItem[] items)
    {
        var row = new RibbonRowPanel();
        for (var i = 0; i < items.Length; i++)
        {
            // A row break goes between items and never before the first: three items become item,
            // break, item, break, item.
            if (i > 0) row.Items.Add(new RibbonRowBreak());
            row.Items.Add(items[i]);
        }
        return row;
    }

    /// <summary>زر جزء واحد في صفوف الأقسام: يبدّل القسم الفعّال، فتتبعه اللوحة.</summary>
    private static RibbonToggleButton SectionButton(string id)
    {
        // Toggle button for one section id, showing the title as text with no image.
        var t = new RibbonToggleButton { Text = Sections.Title(id) };
        // نصّ بلا صورة
        t.ShowText = true; t.ShowImage = false; t.Size = RibbonItemSize.Standard; t.Orientation = System.Windows.Controls.Orientation.Horizontal;
        t.IsChecked = Sections.Current == id;
        // After Pick, the check state is set again from Sections.Current, not left as the click
        // toggled it, so a pick that does not change the section leaves the button unchecked.
        t.CommandHandler = new ActionCommand(() => { SectionRibbon.Pick(id); try { t.IsChecked = Sections.Current == id; } catch { } });
        // Keeps the check mark and the tooltip in step with the current section and its lock
        // state; the lock note is added only when Sections.Locked is true.
        void Style()
        {
            try
            {
                t.IsChecked = Sections.Current == id;
                t.ToolTip = new RibbonToolTip { Title = Sections.Description(id),
                    Content = (Sections.Locked(id) ? "مغلقة برخصتك الحالية." : "") + "اضغط لجعلها الجزء الفعّال." };
            }
            catch { }
        }
        Style();
        Sections.Subscribe(_ => Style());
        Sections.SubscribeLocks(Style);
        return t;
    }

    /// <summary>اللوحة المشتركة: زرّ الواجهة الموحَّدة، أزرار الأقسام، صفّا الصفحات، ثم صفّ الخدمات الموسَّع.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static RibbonPanel CreateCommon()
    {
        // Shared panel: one toggle button per section id in place of the single SectionRibbon
        // button, and the advanced service row with chat.
        var source = new RibbonPanelSource { Title = "dalnonix للتحكّم", Id = PanelId };
        source.Items.Add(Button("واجهة الشريط والواجهة الموحَّدة", "الشريط الحالي والواجهة الموحَّدة في لوحة واحدة",
            "لوحة واحدة تجمع تبويبات الشريط (dalnonix للتحكّم، التوريد، الكابلات) مع الواجهة الموحَّدة.\n\nخياران: الشريط أو الواجهة. تغيّر القسم الفعّال في الشريط يُحدّث لغة الواجهة أيضاً، فتبقى التي تراها مطابقة لما سيبني عليه الأمر",
            "icons/wiring_32x32.png", SectionPalette.Toggle));

        // صفّ الأقسام كلها: زرّان في كل عمود لئلا ينتفخ عرض اللوحة.
        var sections = new RibbonRowPanel();
        var ids = Sections.Ids;
        for (var i = 0; i < ids.Count; i++)
        {
            // A break goes before every even index after zero: five ids give [0,1] break [2,3]
            // break [4].
            if (i > 0 && i % 2 == 0) sections.Items.Add(new RibbonRowBreak());
            sections.Items.Add(SectionButton(ids[i]));
        }
        source.Items.Add(sections);

        source.Items.Add(Row(new RibbonItem[] {
            Compact("باراميترات الجزء", "باراميترات الجزء: الإعداد الذي يتغيّر من مشروع إلى مشروع",
                "إدارة باراميترات الجزء الفعّال:\nالنماذج والكابلات والبلوكات والأشرطة وخدمتها،\nوضبطها للمشروع والملف الفعّالين.\n\nاختر الجزء في بطاقة التحكّم أوّلاً.",
                "icons/customize_32x32.png", Parameters),
            Compact("صفحة البرامج", "صفحة البرامج",
                "إظهار صفحة البرامج أو إخفاؤها.",
                "icons/customize_32x32.png", PropertyPalette.ShowOrHide),
            Compact("المكتبة الحالية", "فتح مكتبة كتالوج الأدوات الحالية",
                "فتح صفحة مكتبة كتالوج الأدوات الحالية",
                "icons/web1_32x32.png", Library)
        }));

        source.Items.Add(Row(new RibbonItem[] {
            Compact("مشروع dalnonix", "مشروع dalnonix: تحضير جاهز لتشغيل الأوامر",
                "مشروع dalnonix يضبط الملفات والمسارات والنصوص والأنماط…\nقبل تشغيل الأوامر في المشروع.",
                "icons/project_start_32x32.png", ProjectNow),
            Compact("التوصية والترميز", "صفحة التوصية والترميز: كتالوجات التوصيل",
                "صفحة التوصية والترميز — كتالوجات TDCC وKEXIA وCodification.",
                "icons/csv_32x32.png", Reference),
            Compact("بلاغ عطل", "إبلاغ بعطل في الجزء الفعّال",
                "فتح نموذج البلاغ مع صورة من الشاشة.",
                "icons/conversation_32x32.ico", FeedbackNow)
        }));

        source.Items.Add(new RibbonPanelBreak());
        source.Items.Add(Row(true));
        return new RibbonPanel { Source = source };
    }

    /// <summary>زر كبير عمودي بصورته وتلميحه.</summary>
    private static RibbonButton Button(string text, string tip, string help, string image, Action act)
    {
        // Both image sizes are loaded from the same file, decoded at 16 and at 32 pixels wide.
        var b = new RibbonButton
        {
            Text = text,
            ShowText = true, ShowImage = true,
            Size = RibbonItemSize.Large, Orientation = System.Windows.Controls.Orientation.Vertical,
            Image = IconFor(image, 16),
            LargeImage = IconFor(image, 32),
            CommandHandler = new ActionCommand(act)
        };
        // عنوان التلميح في سطر واحد وإن انكسر نصّ الزرّ على سطرين.
        return AttachTip(b, text.Replace("\n", " "), tip, help);
    }

    /// <summary>زر صغير أفقي بصورته وتلميحه.</summary>
    private static RibbonButton Compact(string text, string tip, string help, string image, Action act)
    {
        // Same as Button but standard size and horizontal; the title is used as it is, without
        // replacing line breaks.
        var b = new RibbonButton
        {
            Text = text,
            ShowText = true, ShowImage = true,
            Size = RibbonItemSize.Standard, Orientation = System.Windows.Controls.Orientation.Horizontal,
            Image = IconFor(image, 16),
            LargeImage = IconFor(image, 32),
            CommandHandler = new ActionCommand(act)
        };
        return AttachTip(b, text, tip, help);
    }

    /// <summary>صورة الزرّ من ملفّها بجوار الإضافة بالمقاس المطلوب؛ صورة فارغة إن غاب الملف.</summary>
    internal static System.Windows.Media.ImageSource IconFor(string path, int size)
    {
        // Icon paths are resolved next to this assembly's file, not the current directory.
        var file = Path.Combine(Path.GetDirectoryName(typeof(ObvovioPanel).Assembly.Location) ?? "", path);
        if (File.Exists(file))
            try { return new System.Windows.Media.Imaging.BitmapImage(new Uri(file)) { DecodePixelWidth = size }; } catch { }
        // The blank image uses 4 bytes per Pbgra32 pixel, so size 16 gives a 64-byte stride and a
        // 1024-byte buffer.
        return System.Windows.Media.Imaging.BitmapSource.Create(size, size, 96, 96, System.Windows.Media.PixelFormats.Pbgra32, null, new byte[size * size * 4], size * 4);
    }

    /// <summary>زر وضع الاستعداد: يبدّل الوضع، وحالته تتبعه.</summary>
    private static RibbonToggleButton TrainingButton()
    {
        var t = new RibbonToggleButton
        {
            Text = "وضع الاستعداد", ShowText = true, ShowImage = true,
            Size = RibbonItemSize.Standard, Orientation = System.Windows.Controls.Orientation.Horizontal,
            Image = IconFor("icons/csv_32x32.png", 16),
            LargeImage = IconFor("icons/csv_32x32.png", 32),
            IsChecked = TrainingMode.Enabled,
            CommandHandler = new ActionCommand(ToggleTraining)
        };
        // The return value is not needed because AttachTip changes the button it is given.
        AttachTip(t, "وضع الاستعداد", "وضع الاستعداد — يفتح تلميحات اللوحات والأوامر",
            "وضع الاستعداد: يفتح تلميحات عند مرور الفأرة على اللوحات والأوامر.");
        // Keeps the check state right when training mode is changed from somewhere else, such as
        // the palette service page.
        TrainingMode.Changed += () => { try { t.IsChecked = TrainingMode.Enabled; } catch { } };
        return t;
    }

    /// <summary>
    /// The tip string is passed to BuildToolTip as the command key looked up in CommandHelp, and
    /// help is the fallback content; all three are kept so Retip can rebuild the tooltip later.
    /// </summary>
    internal static T AttachTip<T>(T b, string title, string tip, string help) where T : RibbonItem
    {
        b.ToolTip = BuildToolTip(title, tip, help);
        lock (Tips)
        {
            Tips.Add((b, title, tip, help));
            // Retip is attached to TrainingMode.Changed only on the first call, since it rebuilds
            // every recorded tooltip at once.
            if (!_retipHooked)
            {
                _retipHooked = true;
                // يُعاد بناء كل التلميحات حين يتبدّل وضع الاستعداد
                TrainingMode.Changed += Retip;
            }
        }
        return b;
    }

    /// <summary>تلميح الزرّ: من كتالوج التلميحات إن كان للأمر مدخل فيه، وإلا التلميح المألوف.</summary>
    internal static RibbonToolTip BuildToolTip(string title, string command, string fallback)
    {
        try
        {
            // With no catalog entry the tooltip is simply title plus fallback, whatever the
            // training mode.
            var entry = CommandHelp.Get(command);
            if (entry != null)
            {
                var shown = TrainingMode.Enabled;
                var tip = new RibbonToolTip { Title = title, Content = CommandHelp.Short(entry, shown) };
                // Expanded content is added only in training mode and only when the catalog gives
                // non-empty text.
                if (shown) { var ex = CommandHelp.Expanded(entry); if (ex != null && ex.Length > 0) tip.ExpandedContent = ex; }
                return tip;
            }
        }
        catch (Exception ex) { ErrorJournal.Report("تلميح الأمر لم يكتمل: " + command, ex); }
        return new RibbonToolTip { Title = title, Content = fallback };
    }

    /// <summary>
    /// Every item that went through AttachTip, with the inputs needed to rebuild its tooltip.
    /// </summary>
    private static readonly List<(RibbonItem Item, string Title, string Command, string Help)> Tips = new();
    private static bool _retipHooked;

    /// <summary>يعيد بناء تلميح كل زرّ حين يتبدّل وضع الاستعداد.</summary>
    private static void Retip()
    {
        (RibbonItem Item, string Title, string Command, string Help)[] all;
        // Copies the list under the lock and rebuilds outside it, so BuildToolTip never runs while
        // the lock is held and new buttons can still be added.
        lock (Tips) all = Tips.ToArray();
        foreach (var (item, title, command, help) in all)
        {
            try { item.ToolTip = BuildToolTip(title, command, help); } catch { /* زر مُزال من الشريط */ }
        }
    }

    /// <summary>أمر زر الشريط: ينفّذ الفعل ويسجّل ما يفشل منه.</summary>
    private sealed class ActionCommand : ICommand
    {
        /// <summary>
        /// Ribbon command that runs one action; CanExecute is always true and CanExecuteChanged has
        /// empty accessors because the state never changes.
        /// </summary>
        private readonly Action _act;
        public ActionCommand(Action act) => _act = act;
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter)
        {
            // Exceptions are reported instead of thrown, so a failing action does not escape the
            // button click.
            try { _act(); }
            catch (Exception ex) { ErrorJournal.Report("أمر زرّ الشريط لم يكتمل", ex); }
        }
    }

    // ===== صفحات اللوحة =====
    /// <summary>يسجّل صفحة إدارة اللوحات وصفحات الخدمة مرّة واحدة في نطاق التطبيق.</summary>
    internal static void RegisterPalettePages()
    {
        // The AppDomain flag makes registration happen once per domain even when several
        // assemblies call this; it is set before the pages are added, so a failure while adding is
        // not retried.
        lock (typeof(AppDomain))
        {
            if (AppDomain.CurrentDomain.GetData("OBVOVIO.ObvovioPanel.Pages.v1") != null) return;
            AppDomain.CurrentDomain.SetData("OBVOVIO.ObvovioPanel.Pages.v1", "1");
        }
        PalettePages.Add("obvovio.pages", "", "إدارة اللوحات", "يعرض هذا الجزء كل لوحات البرامج:\nاختر ما يظهر منها وما يخفى، وادمج ما تريده عبر الجزء،\nونصّب لوحة البرنامج ما دام التركيب مكتوماً.", 0,
            () => new ServicePage(), null);
        // Service pages get increasing order values: key 0, feedback 1, chat 2, update 3, training
        // 4, restore 5, about 6.
        var order = 0;
        PalettePages.AddService("obvovio.key", "", "الدعم", "المفتاح", "عرض مفتاح الترخيص وحالته", order++,
            KeyNow, null);
        PalettePages.AddService("obvovio.feedback", "", "الدعم", "إبلاغ بعطل", "فتح نموذج البلاغ",
            order++, FeedbackNow, null);
        PalettePages.AddService("obvovio.chat", "", "الدعم", "المحادثة", "محادثة الدعم",
            order++, ChatNow, null);
        PalettePages.AddService("obvovio.update", "", "الدعم", "فحص التحديثات", "البحث عن إصدار أحدث للإضافة",
            order++, UpdateNow, null);
        // Only the training service passes a state getter, so that entry can show whether training
        // mode is on; the others pass null.
        PalettePages.AddService("obvovio.training", "", "اللوحة", "وضع الاستعداد", "تلميحات موسَّعة عند مرور الفأرة على اللوحات والأوامر", order++,
            ToggleTraining, () => TrainingMode.Enabled);
        PalettePages.AddService("obvovio.restore", "", "اللوحة", "إعادة عرض اللوحات الأساسية",
            "استعادة اللوحة التي أغلقها المستخدم عن طريق X", order++,
            DefaultWindows, null);
        PalettePages.AddService("obvovio.about", "", "اللوحة", "عن البرنامج", "البرامج المحمَّلة وإصداراتها",
            order++, About, null);
    }
}
