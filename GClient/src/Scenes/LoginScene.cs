using GClient.UI;

namespace GClient.Scenes;

public sealed class LoginScene(SceneContext ctx, string initialStatus = "") : Scene(ctx)
{
    /// <summary>
    /// A non-empty status takes precedence over auto-resume (see MaybeResume), so the player gets
    /// to read it.
    /// </summary>
    private readonly string _initialStatus = initialStatus;
    private LoginScreen _screen = null!;
    /// <summary>
    /// Cleared in Exit. Every callback posted from a background task checks it first, so nothing
    /// touches the hidden screen after the scene was switched away.
    /// </summary>
    private bool _active;
    /// <summary>
    /// Set only by a required update. It keeps the form locked even after a failed download
    /// re-enables everything else.
    /// </summary>
    private bool _updateRequired;
    /// <summary>
    /// Stops a second download from starting while one runs. It also silences progress posts that
    /// arrive after a failure reset it.
    /// </summary>
    private bool _downloading;

    public override void Enter()
    {
        _screen = new LoginScreen();
        _screen.LoginSubmitted += OnLoginSubmitted;
        _screen.SignupSubmitted += OnSignupSubmitted;
        _screen.UpdateRequested += OnUpdateRequested;
        _screen.SetRememberMe(Ctx.Settings.RememberMe);
        _screen.Show(Ctx.Settings.Email, _initialStatus);
        _active = true;

        if (!Ctx.Updates.Enabled)
        {
            MaybeResume();
            return;
        }

        // The Initialize check already ran by the time the first scene comes
        // up; this only waits for the rare case where it was still in flight.
        var early = Ctx.Updates.LastResult;
        // The check already finished, so it is applied synchronously and the busy text is never
        // shown.
        if (early is not null) { ApplyCheck(early); return; }

        _screen.SetBusy(true, "Checking for updates…");
        Task.Run(async () =>
        {
            var result = await Ctx.Updates.CheckAsync();
            Ctx.RunOnMainThread(() =>
            {
                // The scene may have been switched while the check was running.
                if (!_active) return;
                // Puts back the status that the busy text replaced before the result is applied.
                _screen.SetBusy(false); _screen.SetStatus(_initialStatus);
                ApplyCheck(result);
            });
        });
    }

    /// <summary>Surfaces an update check: a notice beside the buttons when
    /// a newer build is out, signin/signup locked behind it when this one is
    /// too old. Otherwise offers to resume a saved session.</summary>
    private void ApplyCheck(Networking.UpdateCheckResult result)
    {
        if (result.Required)
        {
            _updateRequired = true;
            // A required update leaves the form busy and returns before MaybeResume, so a saved
            // session is never resumed on a too-old build.
            _screen.SetBusy(true, _initialStatus);
            _screen.SetUpdate($"Version {result.Manifest!.Version} is required to play.", buttonVisible: true);
            return;
        }
        else if (result.Available)
        {
            _screen.SetUpdate($"Version {result.Manifest!.Version} is available.",
                buttonVisible: true, buttonText: "Update now");
        }
        MaybeResume();
    }

    /// <summary>If a verified, unexpired session token was saved from a
    /// previous run, skip the form and resume it — but only when there's no
    /// initial status to show.</summary>
    private void MaybeResume()
    {
        // An initial status is shown instead of resuming. Without a usable saved session, the form
        // simply stays up.
        if (_initialStatus.Length != 0 || !Ctx.Settings.HasUsableSession) return;

        _screen.SetBusy(true, "Resuming session…");
        Ctx.RunOnMainThread(() => Ctx.Session.Begin(
            Ctx.Settings.Email, Ctx.Settings.AccountName,
            Ctx.Settings.Token, Ctx.Settings.TokenExpiresAt,
            remember: true));
    }

    // ---- In-client updating ------------------------------------------------

    private void OnUpdateRequested()
    {
        // Nothing can be downloaded until a check has produced a manifest.
        var manifest = Ctx.Updates.LastResult?.Manifest;
        if (manifest is null || _downloading) return;
        _downloading = true;

        _screen.SetBusy(true);
        _screen.SetUpdate($"Downloading version {manifest.Version}…", true, false, "Update now");
        // Shared by the progress callbacks so only whole-percent changes are posted. For example,
        // 0.431 and 0.438 both give 43, and only the first reaches the main thread, so there are
        // at most about 101 posts.
        var lastPercent = -1;
        Task.Run(async () =>
        {
            var (staged, error) = await Ctx.Updates.DownloadAsync(manifest, fraction =>
            {
                var percent = (int)(fraction * 100);
                if (percent == lastPercent) return;
                lastPercent = percent;
                Ctx.RunOnMainThread(() =>
                {
                    // A progress post can land after Exit or after a failure cleared _downloading;
                    // it must not overwrite the error text.
                    if (_active && _downloading)
                        _screen.SetUpdate($"Downloading version {manifest.Version}… {percent}%", true, false, "Update now");
                });
            });
            Ctx.RunOnMainThread(() =>
            {
                if (!_active) return;
                // Staged — hand off to the updater and close; otherwise report
                // why and let the player try again (or launch regardless).
                if (staged is not null && Ctx.Updates.StartSwap(staged, out error))
                {
                    _screen.SetUpdate("Installing update — GClient will restart…");
                    Ctx.Game.Exit();
                    return;
                }
                _downloading = false;
                _screen.SetUpdate(error, buttonVisible: true, buttonText: "Retry update");
                // After a failed download, a required update keeps sign-in and sign-up locked; an
                // optional one hands the form back.
                if (!_updateRequired) _screen.SetBusy(false);
            });
        });
    }

    public override void Exit()
    {
        // Cleared before hiding, so callbacks that run later see the scene as gone.
        _active = false;
        _screen.Hide();
    }

    public override void Update(Microsoft.Xna.Framework.GameTime gameTime) { }
    public override void Draw(Microsoft.Xna.Framework.Graphics.SpriteBatch spriteBatch) { }

    // ---- Auth flow ---------------------------------------------------------

    private void OnLoginSubmitted(string email, string password, bool remember)
    {
        Console.WriteLine($"[auth] Logging in {email}…");
        _screen.SetBusy(true, "Logging in…");
        // Runs on the thread pool; don't block the render loop on an HTTPS round-trip.
        Task.Run(async () =>
        {
            var result = await Ctx.Auth.LoginAsync(email, password);
            // This continues on a background thread; UI and Session must only be
            // touched from the main thread, so marshal every exit point back.
            Ctx.RunOnMainThread(() =>
            {
                if (!result.Success)
                {
                    // Only the error is logged; the password never reaches the console.
                    Console.WriteLine($"[auth] Login failed: {result.Error}");
                    _screen.SetBusy(false);
                    _screen.SetStatus(result.Error);
                    return;
                }

                Ctx.Session.Begin(email, result.AccountName, result.Token, result.ExpiresAt, remember);
            });
        });
    }

    private void OnSignupSubmitted(string email, string accountName, string password, bool remember)
    {
        Console.WriteLine($"[auth] Creating account '{accountName}' ({email})…");
        _screen.SetBusy(true, "Creating account…");
        Task.Run(async () =>
        {
            var signup = await Ctx.Auth.SignupAsync(email, accountName, password);
            // A failed signup is reported as-is, with no login attempt.
            if (!signup.Success)
            {
                Ctx.RunOnMainThread(() =>
                {
                    Console.WriteLine($"[auth] Signup failed: {signup.Error}");
                    _screen.SetBusy(false);
                    _screen.SetStatus(signup.Error);
                });
                return;
            }

            // Signup doesn't log in or issue a token — immediately follows up with a login.
            var login = await Ctx.Auth.LoginAsync(email, password);
            Ctx.RunOnMainThread(() =>
            {
                if (!login.Success)
                {
                    _screen.SetBusy(false);
                    // The account now exists. A retry must go through the login form, because
                    // signing up again with the same details is a new signup.
                    _screen.SetStatus($"Account created, but login failed: {login.Error}");
                    return;
                }

                Ctx.Session.Begin(email, login.AccountName, login.Token, login.ExpiresAt, remember);
            });
        });
    }
}
