namespace Cyvevio.App.UI.Store.Onboarding;

/// <summary>The narrow surface the first-run flow needs from the app: the sound setting and the flow's
/// start and finish.</summary>
internal interface IOnboardingActions
{
    bool SoundMuted { get; }
    /// <summary>
    /// Changes the value that SoundMuted reports.
    /// </summary>
    void SetSoundMuted(bool muted);
    void OnboardingStarted();
    void OnboardingFinished();
}
