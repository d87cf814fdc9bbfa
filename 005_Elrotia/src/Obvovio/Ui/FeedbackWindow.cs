/*
 * Shows a feedback form where the user picks a kind (bug, wish or question), types the text and a
 * contact, and in some cases enters an access key and attaches a screen snapshot. The text and the
 * optional JPEG go to FeedbackClient.Send on a background task. The result comes back to the UI
 * thread through Dispatcher.BeginInvoke. The static _lastText keeps an unsent draft across window
 * instances: the constructor restores it, and Closing saves it until a send succeeds. After
 * Loaded, LoadLinks asks the server for a chat link in the background and shows the chat button
 * only if one comes back.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Obvovio.Core.Licensing;
using Obvovio.Core.Support;

namespace Obvovio.Ui;

/// <summary>
/// Окно отзыва о программе. Цвета берутся из B-кистей темы.
/// </summary>
public sealed class FeedbackWindow : ObvovioWindow
{
    /// <summary>
    /// All three radio buttons share the group "fbkind", so checking one unchecks the others. Send
    /// maps the checked one to "bug", "question" or, by default, "wish".
    /// </summary>
    readonly RadioButton _bug = new() { Content = "Ошибка", Margin = new Thickness(0, 0, 16, 0), GroupName = "fbkind" };
    readonly RadioButton _wish = new() { Content = "Пожелание", Margin = new Thickness(0, 0, 16, 0), GroupName = "fbkind", IsChecked = true };
    readonly RadioButton _question = new() { Content = "Вопрос", GroupName = "fbkind" };
    readonly TextBox _text = new()
    {
        AcceptsReturn = true,
        TextWrapping = TextWrapping.Wrap,
        Height = 150,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        VerticalContentAlignment = VerticalAlignment.Top,
        Padding = new Thickness(4)
    };
    readonly TextBox _contact = new() { Height = 24 };
    readonly TextBox _key = new() { Height = 24 };
    readonly CheckBox _withShot = new() { Content = "Приложить снимок окна AutoCAD", VerticalAlignment = VerticalAlignment.Center };
    readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0), MinHeight = 18 };
    readonly Button _send, _close, _chat;
    /// <summary>
    /// A null snapshot disables the attach checkbox and replaces the thumbnail with a note.
    /// </summary>
    readonly BitmapSource? _shot;
    /// <summary>
    /// Поле ключа показывается, только когда лицензия не обязательна;
    /// иначе с отзывом уходит уже сохранённый ключ.
    /// </summary>
    readonly bool _askKey;
    /// <summary>
    /// Stays empty until LoadLinks fills it, and the chat button stays collapsed until then.
    /// </summary>
    string _chatUrl = "";

    /// <summary>
    /// Keeps any non-blank draft and only fills an empty box, but always switches the kind to wish.
    /// It returns the same window so the call can be chained.
    /// </summary>
    public FeedbackWindow Prefill(string text)
    {
        // For example, a restored draft "abc" is kept, while "   " trims to length 0 and is
        // replaced.
        if (_text.Text.Trim().Length == 0) _text.Text = text;
        _wish.IsChecked = true;
        return this;
    }

    public FeedbackWindow(BitmapSource? shot)
        : base("отзыв о программе", 560)
    {
        _shot = shot;
        _askKey = !LicenseConfig.Required;
        _send = MakeButton("Отправить", primary: true);
        _send.Margin = new Thickness(0, 0, 8, 0);
        _close = MakeButton("Закрыть", width: 90);
        _close.IsCancel = true;
        _chat = MakeButton("Чат в Telegram");
        _chat.Visibility = Visibility.Collapsed;

        // Resource references rather than fixed brushes, so these controls follow the current
        // theme dictionary.
        foreach (Control c in new Control[] { _bug, _wish, _question, _withShot })
            c.SetResourceReference(Control.ForegroundProperty, "B.Text");
        _status.SetResourceReference(TextBlock.ForegroundProperty, "B.Muted");

        var body = new StackPanel();
        body.Children.Add(new TextBlock
        {
            Text = "Что не работает, чего не хватает, что неудобно — напишите как есть. Отзыв придёт автору программы.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10)
        });
        var kind = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        kind.Children.Add(_bug);
        kind.Children.Add(_wish);
        kind.Children.Add(_question);
        body.Children.Add(kind);
        body.Children.Add(_text);

        var contactLab = MakeNote("Как с вами связаться — Telegram или почта (необязательно)", 10);
        contactLab.Margin = new Thickness(0, 10, 0, 3);
        body.Children.Add(contactLab);
        body.Children.Add(_contact);
        // The key box is created in every case but added to the layout only here. When it is
        // hidden, Send relies on FeedbackClient.Key instead.
        if (_askKey)
        {
            var keyLab = MakeNote("Ключ доступа (сервер принимает отзывы только с ключом; выдаёт автор программы)", 10);
            keyLab.Margin = new Thickness(0, 10, 0, 3);
            body.Children.Add(keyLab);
            body.Children.Add(_key);
        }

        var shotRow = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        // The thumbnail is added first and docked right, so shotBox, as the last child, fills the
        // remaining width.
        if (shot != null)
        {
            // миниатюра — чтобы было видно, что именно уйдёт
            var thumb = new Border { BorderThickness = new Thickness(1), Child = new Image { Source = shot, MaxWidth = 200, MaxHeight = 112, Stretch = Stretch.Uniform }, Margin = new Thickness(12, 0, 0, 0), ToolTip = "Этот снимок уйдёт вместе с отзывом, если поставить галочку" };
            thumb.SetResourceReference(Border.BorderBrushProperty, "B.Border");
            DockPanel.SetDock(thumb, Dock.Right);
            shotRow.Children.Add(thumb);
        }
        var shotBox = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        shotBox.Children.Add(_withShot);
        shotBox.Children.Add(MakeNote(shot == null
            ? "Снимок окна сделать не удалось — отзыв уйдёт без него."
            : "На снимке — всё окно AutoCAD вместе с чертежом. Без галочки снимок не отправляется.", 4));
        // Without a snapshot the box can't be checked, so Send never tries to encode a null image.
        _withShot.IsEnabled = shot != null;
        shotRow.Children.Add(shotBox);
        body.Children.Add(shotRow);

        body.Children.Add(MakeNote($"Вместе с текстом уходят версия программы ({FeedbackClient.VersionText}), версия AutoCAD, ключ и код компьютера. Чертежи и проекты не передаются.", 12));
        body.Children.Add(_status);

        var buttons = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        // The chat button is docked left, and the actions panel, as the last child, takes the rest
        // and aligns right.
        DockPanel.SetDock(_chat, Dock.Left);
        buttons.Children.Add(_chat);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        actions.Children.Add(_send);
        actions.Children.Add(_close);
        buttons.Children.Add(actions);
        body.Children.Add(buttons);
        SetBody(body);

        _text.Text = _lastText;
        _contact.Text = FeedbackClient.Contact;
        _key.Text = FeedbackClient.Key;
        // With no server address, sending stays disabled for this window, and LoadLinks also
        // returns early.
        if (!FeedbackClient.Available)
        {
            _send.IsEnabled = false;
            Say("Адрес сервера отзывов не задан — отправка недоступна.", error: true);
        }

        _send.Click += (_, _) => Send();
        _chat.Click += (_, _) => OpenUrl(_chatUrl);
        _close.Click += (_, _) => Close();
        // The draft is saved only while the text box is enabled. A successful send disables it and
        // clears _lastText, so sent text is not restored next time.
        Closing += (_, _) => { if (_text.IsEnabled) _lastText = _text.Text; };
        Loaded += (_, _) =>
        {
            _text.Focus();
            // The caret goes to the end so a restored draft can be continued at once.
            _text.CaretIndex = _text.Text.Length;
            LoadLinks();
        };
    }

    /// <summary>Прочел ссылки Telegram у сервера — сеть, не должно подвешивать окно.</summary>
    void LoadLinks()
    {
        if (!FeedbackClient.Available) return;
        // The network call runs off the UI thread. The UI changes go through the Dispatcher
        // because WPF controls belong to the UI thread.
        _ = System.Threading.Tasks.Task.Run(() =>
        {
            string chat = FeedbackClient.ChatUrl();
            if (chat.Length == 0) return;
            Dispatcher.BeginInvoke(() =>
            {
                _chatUrl = chat;
                _chat.Visibility = Visibility.Visible;
                _chat.ToolTip = chat;
            });
        });
    }

    void Send()
    {
        string text = _text.Text.Trim();
        string contact = _contact.Text.Trim();
        string kind = _bug.IsChecked == true ? "bug" : _question.IsChecked == true ? "question" : "wish";
        // At least 3 characters after trimming are required: "ok" (2) is rejected and "bad" (3)
        // passes.
        if (text.Length < 3)
        {
            Say("Напишите текст отзыва.", error: true);
            _text.Focus();
            return;
        }
        // A typed key is saved to FeedbackClient.Key before sending. Without the key box, an empty
        // stored key stops the send.
        if (_askKey)
        {
            string key = _key.Text.Trim();
            if (key.Length == 0)
            {
                Say("Впишите ключ доступа: без ключа сервер отзыв не примет. Ключ выдаёт автор программы; пока ключа нет — напишите в чат Telegram.", error: true);
                _key.Focus();
                return;
            }
            FeedbackClient.Key = key;
        }
        else if (FeedbackClient.Key.Length == 0)
        {
            Say("Сначала введите ключ доступа (окно «Ключ доступа»): без ключа сервер отзыв не примет.", error: true);
            return;
        }
        // The JPEG is prepared on the UI thread before the task starts. If the box is checked but
        // the result is null, the send is cancelled.
        byte[]? jpeg = _withShot.IsChecked == true ? ScreenShot.ToJpeg(_shot, 1920, 1_800_000) : null;
        if (_withShot.IsChecked == true && jpeg == null)
        {
            Say("Снимок не удалось подготовить — снимите галочку или попробуйте ещё раз.", error: true);
            return;
        }
        // Send stays disabled while the request runs to block a second click. It is re-enabled
        // only on failure.
        _send.IsEnabled = false;
        Say("Отправка…", error: false);
        _ = System.Threading.Tasks.Task.Run(() =>
        {
            (bool ok, string? error) = FeedbackClient.Send(kind, text, contact, jpeg);
            Dispatcher.BeginInvoke(() =>
            {
                if (!ok)
                {
                    _send.IsEnabled = true;
                    // A null error message falls back to a generic "not sent" text.
                    Say(error ?? "Не отправлено.", error: true);
                    return;
                }
                // The contact is remembered only after a successful send.
                FeedbackClient.Contact = contact;
                _lastText = "";
                // All inputs are locked and Send stays disabled, so the same feedback can't be
                // sent twice. Close becomes the default button for Enter.
                _text.IsEnabled = _contact.IsEnabled = _key.IsEnabled = _withShot.IsEnabled = false;
                _bug.IsEnabled = _wish.IsEnabled = _question.IsEnabled = false;
                Say("Спасибо! Отзыв отправлен.", error: false);
                _close.IsDefault = true;
                _close.Focus();
            });
        });
    }

    /// <summary>
    /// Sets the status text and picks the "B.Warn" or "B.Ok" brush by theme key, so an error stays
    /// visibly distinct.
    /// </summary>
    void Say(string text, bool error)
    {
        _status.Text = text;
        _status.SetResourceReference(TextBlock.ForegroundProperty, error ? "B.Warn" : "B.Ok");
    }

    /// <summary>
    /// Static, so one draft is shared by every FeedbackWindow in the process.
    /// </summary>
    static string _lastText = "";
}
