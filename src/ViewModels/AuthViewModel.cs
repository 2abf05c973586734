using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Screener.Client.Helpers;
using Screener.Client.Models;
using Screener.Client.Services;

namespace Screener.Client.ViewModels;

/// <summary>
/// 認証プロセス全体を管理するViewModel。ライセンス認証の状態遷移・ステップの進捗表示・
/// 成功/エラー時の挙動を持つ。接続処理は <see cref="CommunityToolkit.Mvvm.Input.IAsyncRelayCommand"/>
/// で実行し、キャンセルボタン・エラー/成功状態の切り替えに用いる。
/// </summary>
public sealed partial class AuthViewModel : ObservableObject
{
    private readonly ILicenseService _license;

    [ObservableProperty]
    private AuthState _state = AuthState.Idle;

    /// <summary>ウィザード冒頭のライセンスキー入力欄。空文字で初期化することで <c>??</c> などで生じうるnull併用を避ける。</summary>
    [ObservableProperty]
    private string _licenseKey = string.Empty;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    /// <summary>
    /// 認証失敗時の技術的な詳細（例外の種類・スタックトレース）。
    /// ユーザーへの表示用メッセージ（<see cref="ErrorMessage"/>）とは分離して保持する。
    /// </summary>
    [ObservableProperty]
    private string _diagnosticInfo = string.Empty;

    /// <summary>現在実行中のステップのメッセージ（例:「サーバーに接続中…」）。進捗インジケータへの表示用。</summary>
    [ObservableProperty]
    private string _stepMessage = string.Empty;

    /// <summary>
    /// 処理が現在どの段階にあるか（1=接続、2=ライセンス検証、3=完了、0=未開始）。
    /// </summary>
    [ObservableProperty]
    private int _currentStep = 0;

    /// <summary>ライセンス認証成功時にサーバーから返されたライセンス情報。</summary>
    [ObservableProperty]
    private LicenseInfo? _validatedLicense;

    // ---- ビジュアル状態フラグ ----

    public bool IsIdle       => State == AuthState.Idle;
    public bool IsConnecting => State == AuthState.Connecting;
    public bool IsError      => State == AuthState.Error;
    public bool IsSuccess    => State == AuthState.Success;

    /// <summary>「バージョン …」の表示文字列。</summary>
    public string VersionLineDisplay => string.Format(Loc.Get("Auth_VersionLine"), AppVersion.Display);

    /// <summary>
    /// 現在の認証状態が変わるたびに呼ばれ、ビュー表示に必要な派生フラグ（<see cref="IsIdle"/>等）を通知する。
    /// </summary>
    partial void OnStateChanged(AuthState value)
    {
        // These flags have no backing fields, so every State change must raise them here.
        OnPropertyChanged(nameof(IsIdle));
        OnPropertyChanged(nameof(IsConnecting));
        OnPropertyChanged(nameof(IsError));
        OnPropertyChanged(nameof(IsSuccess));
    }

    /// <summary>ライセンス認証が成功したときに発火する。</summary>
    public event Action? AuthSucceeded;

    public AuthViewModel(ILicenseService license)
    {
        _license = license;
    }

    /// <summary>ライセンス認証の接続処理を実行する。成功時は <see cref="AuthSucceeded"/> を発火し、失敗時はエラー状態に遷移して原因をユーザー向けメッセージと診断情報として残す。</summary>
    [RelayCommand(IncludeCancelCommand = true)]
    private async Task ConnectAsync(CancellationToken ct)
    {
        // IncludeCancelCommand also generates a cancel command that signals ct. Steps 1 and 2 are
        // set before the first await.
        State = AuthState.Connecting;
        CurrentStep = 1;
        StepMessage = Loc.Get("Auth_StepMsgConnect");

        try
        {
            CurrentStep = 2;
            StepMessage = Loc.Get("Auth_StepMsgValidate");
            // If this throws, ValidatedLicense keeps whatever value it had before.
            ValidatedLicense = await _license.ValidateAsync(LicenseKey, ct);

            CurrentStep = 3;
            StepMessage = Loc.Get("Auth_StepMsgReady");
            State = AuthState.Success;
            // The 600 ms pause keeps the Success state on screen before AuthSucceeded fires.
            // Cancelling during the pause skips the event and returns to Idle.
            await Task.Delay(600, ct);
            AuthSucceeded?.Invoke();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // A cancel the user asked for returns to the key input, keeping the key, as Retry
            // does. Other cancellations (the HTTP client's timeout) end in the error state below.
            CurrentStep = 0;
            State = AuthState.Idle;
        }
        catch (LicenseCheckException ex)
        {
            // LicenseCheckException carries a user-facing message and a separate diagnostic text.
            ErrorMessage = ex.Message;
            DiagnosticInfo = ex.Diagnostic;
            State = AuthState.Error;
        }
        catch (Exception ex)
        {
            // Other failures show a generic localized message and keep the full exception text,
            // including the stack trace, for diagnostics.
            ErrorMessage = Loc.Get("Auth_ErrorGeneric");
            DiagnosticInfo = ex.ToString();
            State = AuthState.Error;
        }
    }

    /// <summary>エラー状態からライセンスキー入力画面（Idle）へ戻して再試行する。</summary>
    [RelayCommand]
    private void RetryFromError()
    {
        // LicenseKey, StepMessage and ValidatedLicense are not cleared, so the earlier key stays
        // in the input box.
        ErrorMessage = string.Empty;
        DiagnosticInfo = string.Empty;
        CurrentStep = 0;
        State = AuthState.Idle;
    }

    /// <summary><c>/checknow</c> を付けてアップデータを起動する。
    /// アップデータが見つからない場合はローカライズされた通知を出す。</summary>
    [RelayCommand]
    private void CheckForUpdates()
    {
        // A false result means the updater could not be launched, and only an informational
        // message is shown.
        if (!App.LaunchUpdater("/checknow"))
            System.Windows.MessageBox.Show(
                Loc.Get("Auth_UpdaterNotFoundMessage"),
                Loc.Get("Auth_UpdaterNotFoundTitle"),
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
    }
}
