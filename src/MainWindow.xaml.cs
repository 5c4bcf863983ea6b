/*
 * The chat window: settings for direct mode, the mode, the conversation, and the prompt box. Sends
 * a prompt with the conversation so far through one AiClient, or turns the copied text into an
 * answer and writes it back with ClipboardResult. Errors and cancellation go to the status line.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace BrilaVel;

public partial class MainWindow : Window
{
    private readonly AiClient _client = new();
    private readonly List<ChatMessage> _history = [];
    private CancellationTokenSource? _running;

    public MainWindow()
    {
        InitializeComponent();
        ModelBox.Text = AiClient.DefaultModel;
        // Through the shared relay the key and model are not used.
        if (_client.UsesSharedGateway) SettingsGroup.Visibility = Visibility.Collapsed;
    }

    private PromptMode Mode => CodeModeButton.IsChecked == true ? PromptMode.Code : PromptMode.General;

    private async void OnSend(object sender, RoutedEventArgs e) => await RunAsync(async token =>
    {
        var prompt = PromptBox.Text;
        var answer = await _client.SendPromptAsync(prompt, KeyBox.Password, ModelBox.Text, Mode, token, _history);
        _history.Add(new("user", prompt));
        _history.Add(new("assistant", answer));
        AddMessage("Ty", prompt);
        AddMessage("Gemini", answer);
        PromptBox.Clear();
        StatusText.Text = "";
    });

    private async void OnConvertClipboard(object sender, RoutedEventArgs e) => await RunAsync(async token =>
    {
        // The sequence is taken before the text, so a copy made after it blocks the write.
        var sequence = ClipboardResult.GetClipboardSequenceNumber();
        var text = Clipboard.GetText();
        var answer = await _client.SendPromptAsync(text, KeyBox.Password, ModelBox.Text, Mode, token);
        StatusText.Text = await ClipboardResult.TryWriteAsync(new WindowInteropHelper(this).Handle, sequence, answer, token)
            ? "Odpowiedź jest w schowku."
            : "Nie zapisano odpowiedzi: schowek się zmienił lub był zajęty.";
    });

    private void OnCancel(object sender, RoutedEventArgs e) => _running?.Cancel();

    /// <summary>
    /// Runs one request at a time with send disabled, and shows its error or cancellation.
    /// </summary>
    private async Task RunAsync(Func<CancellationToken, Task> request)
    {
        using var running = _running = new CancellationTokenSource();
        SendButton.IsEnabled = ClipboardButton.IsEnabled = false;
        CancelButton.IsEnabled = true;
        StatusText.Text = "Czekam na odpowiedź…";
        try { await request(running.Token); }
        catch (AiClientException exception) { StatusText.Text = exception.Message; }
        catch (OperationCanceledException) { StatusText.Text = "Zapytanie anulowano."; }
        finally
        {
            _running = null;
            SendButton.IsEnabled = ClipboardButton.IsEnabled = true;
            CancelButton.IsEnabled = false;
        }
    }

    private void AddMessage(string author, string text)
    {
        ChatPanel.Children.Add(new GroupBox
        {
            Header = author,
            Margin = new Thickness(0, 0, 0, 8),
            Content = new TextBox
            {
                Text = text,
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                BorderThickness = new Thickness(0),
                FontFamily = new FontFamily("Consolas")
            }
        });
        ChatScroll.ScrollToEnd();
    }

    protected override void OnClosed(EventArgs e)
    {
        _running?.Cancel();
        _client.Dispose();
        base.OnClosed(e);
    }
}
