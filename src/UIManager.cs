/*
 * Owns one persistent UI canvas, loaded from resources on first access, and routes every screen
 * request through it: menus, dialogs, prompts, fades, overlays and boss health. Menus that take
 * input push one shared menu handler set onto the input wrapper when shown and pop it when hidden,
 * so each Show must be paired with its matching Hide. The interact prompt and the locked-door
 * notice are each a single lazily cloned instance that moves onto whichever object asks for it.
 * Start must run before any comm dialog is shown, because it wires the confirmation helper to the
 * dialog and to ShowGameplayUI.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using QuataNia.Core;
using TMPro;

/// <summary>
/// The primary UI controller for the game.
/// </summary>
public class UIManager : MonoBehaviour
{
    /// <summary>
    /// Added at runtime to the interact prompt clone, it keeps the prompt's label in the current
    /// language for as long as the prompt is enabled.
    /// </summary>
    class InteractOptionInstanceLocalization : MonoBehaviour
    {
        /// <summary>
        /// Subscribes only while playing, and OnDisable is guarded the same way, so every
        /// subscription is undone when the prompt is hidden or destroyed.
        /// </summary>
        void OnEnable()
        {
            if (Application.isPlaying)
            {
                GallaLia.LocalizationManager.Instance.LanguageChanged += OnLanguageChanged;
            }
        }

        /// <summary>
        /// Fills the label once on first activation, without waiting for a language change event.
        /// </summary>
        void Start()
        {
            OnLanguageChanged();
        }

        void OnDisable()
        {
            if (Application.isPlaying)
            {
                GallaLia.LocalizationManager.Instance.LanguageChanged -= OnLanguageChanged;
            }
        }

        void OnLanguageChanged()
        {
            // Writes the interact token, after substitutions, into the first TMP_Text found among
            // the prompt's children.
            GetComponentInChildren<TMP_Text>().text = GallaLia.LocalizationManager.Instance.ReplaceSubstitutions(GallaLia.LocalizationManager.INTERACT_TOKEN);
        }
    }

    [SerializeField]
    GallaLia.Hud _hud = null;

    [SerializeField]
    GallaLia.MiniMap _miniMap = null;

    [SerializeField]
    GallaLia.EscMenu _escMenu = null;
    public GallaLia.EscMenu EscMenu { get { return _escMenu; } }

    [SerializeField]
    GallaLia.GameOverMenu _gameOverMenu = null;
    public GallaLia.GameOverMenu GameOverMenu { get { return _gameOverMenu; } }

    [SerializeField]
    CommDialog _commDialog = null;
    public CommDialog CommDialog { get { return _commDialog; } }

    [SerializeField]
    GallaLia.UpgradeMenu _upgradeMenu = null;
    public GallaLia.UpgradeMenu UpgradeMenu { get { return _upgradeMenu; } }

    [SerializeField]
    GallaLia.UI.InGameOptions _optionsMenu = null;

    [SerializeField]
    StatusDialog _statusDialog = null;
    public StatusDialog StatusDialog { get { return _statusDialog; } }

    [SerializeField]
    StatusDialog _warningDialog = null;
    public StatusDialog WarningDialog { get { return _warningDialog; } }

    [SerializeField]
    MarqueeController _MarqueeController = null;
    public MarqueeController marqueeController { get { return _MarqueeController; } }

    [SerializeField]
    GallaLia.ExitProgressWarning _exitProgressWarning = null;
    public GallaLia.ExitProgressWarning ExitProgressWarning { get { return _exitProgressWarning; } }

    [SerializeField]
    GameObject _interactOption = null;

    [SerializeField]
    GameObject _lockedDoorNotification = null;

    GameObject _interactOptionInstance = null;
    /// <summary>
    /// Built on first use by cloning the template under the same parent. The clone starts inactive
    /// and gets the localization component, and every later call reuses that one prompt.
    /// </summary>
    GameObject InteractOptionInstance
    {
        get
        {
            if (_interactOptionInstance == null)
            {
                _interactOptionInstance = GameObject.Instantiate(_interactOption, _interactOption.transform.parent);
                _interactOptionInstance.SetActive(false);

                // Added after SetActive(false), so its OnEnable subscription first runs when the
                // prompt is actually shown.
                _interactOptionInstance.AddComponent<InteractOptionInstanceLocalization>();
            }
            return _interactOptionInstance;
        }
    }
    GameObject _lockedDoorNotificationInstance = null;
    /// <summary>
    /// Same lazy one-instance pattern as the interact prompt, but with no localization component.
    /// </summary>
    GameObject LockedDoorNotificationInstance
    {
        get
        {
            if (_lockedDoorNotificationInstance == null)
            {
                _lockedDoorNotificationInstance = GameObject.Instantiate(_lockedDoorNotification, _lockedDoorNotification.transform.parent);
                _lockedDoorNotificationInstance.SetActive(false);
            }
            return _lockedDoorNotificationInstance;
        }
    }

    [SerializeField]
    GameObject _savingOverlay = null;

    [SerializeField]
    GameObject _loadingOverlay = null;

    [SerializeField]
    CanvasGroup _gameplayUI = null;

    [SerializeField]
    CanvasGroup _fader = null;

    [SerializeField]
    GallaLia.BossHealthMeter _bossHealth = null;

    [SerializeField]
    GallaLia.UI.ControllerDisconnectedNotice _controllerDisconnectedNotice = null;

    static UIManager _instance = null;
    /// <summary>
    /// Instantiates the "UI" prefab from Resources on first access, marks it to survive scene loads
    /// and caches its UIManager. Later calls return the cached one until Destroy clears it.
    /// </summary>
    public static UIManager Instance
    {
        get
        {
            if (_instance == null)
            {
                GameObject instance = GameObject.Instantiate(Resources.Load("UI") as GameObject);
                DontDestroyOnLoad(instance);
                _instance = instance.GetComponent<UIManager>();
            }
            return _instance;
        }
    }

    /// <summary>
    /// Clears the minimap's static map first, then destroys the whole UI object and drops the
    /// cached reference, so the next Instance access builds a fresh one.
    /// </summary>
    public static void Destroy()
    {
        if (_instance != null)
        {
            GallaLia.MiniMap.ClearMap();
            GameObject.Destroy(_instance.gameObject);
            _instance = null;
        }
    }

    public GallaLia.Hud Hud { get { return _hud; } }
    public GallaLia.MiniMap MiniMap { get { return _miniMap; } }

    /// <summary>
    /// One handler set is shared by every input-taking menu: each Show pushes it and the matching
    /// Hide pops it.
    /// </summary>
    private QuataNia.Core.InputWrapper.HandlerSet _menuControlHandler = new InputWrapper.HandlerSet("Menu", "UI Manager");

    /// <summary>
    /// One-shot bridge between the comm dialog's ok event and a caller's callback. Registering
    /// attaches OnConfirm, and confirming runs the callback, restores the HUD and detaches itself.
    /// </summary>
    class CommDialogConfirmation
    {
        UnityAction _confirm;

        public System.Action ShowGameplayUI;
        public CommDialog Dialog;

        public void RegisterConfirmHandler(UnityAction confirm)
        {
            _confirm = confirm;
            Dialog.ok.AddListener(OnConfirm);
        }

        /// <summary>
        /// Detaches only while a callback is still pending; after OnConfirm has run, it has already
        /// removed its own listener.
        /// </summary>
        public void Reset()
        {
            if (_confirm != null)
            {
                Dialog.ok.RemoveListener(OnConfirm);
                _confirm = null;
            }
        }

        /// <summary>
        /// Runs the stored callback if there is one and clears it so it cannot fire twice, then
        /// shows the HUD. ShowGameplayUI and Dialog must already have been set by Start.
        /// </summary>
        public void OnConfirm()
        {
            UnityAction confirm = _confirm;
            _confirm = null;
            Dialog.ok.RemoveListener(OnConfirm);
            confirm?.Invoke();
            ShowGameplayUI();
        }

    }

    CommDialogConfirmation _commDialogConfirmHandler = new CommDialogConfirmation();

    /// <summary>
    /// Static, so the HUD visibility choice outlives Destroy and is reapplied by the next
    /// instance's Start. It drives only the HUD's CanvasGroup alpha, separate from the active state
    /// set by ShowHUD and HideHUD.
    /// </summary>
    static bool _isHUDEnabled = true;

    /// <summary>
    /// Removes the options subscription only if the options menu is open, since HideOptions
    /// unsubscribes on a normal close. Pops the menu handler if it is still registered; the
    /// null-conditional skips this when no input wrapper instance exists.
    /// </summary>
    private void OnDisable()
    {
        if (_optionsMenu != null && _optionsMenu.gameObject.activeSelf)
        {
            _optionsMenu.MenuClosing -= HideOptions;
        }

        if (_menuControlHandler.IsRegistered)
        {
            InputWrapper.InstanceNoConstruct?.PopHandlerSet(_menuControlHandler);
        }
        if (InputWrapper.InstanceNoConstruct != null) InputWrapper.InstanceNoConstruct.ControllerDisconnected -= OnControllerDisconnected;
    }


    // Called by Unity
    protected void Start()
    {
        // Every panel starts hidden however the prefab was saved. The interact template itself is
        // hidden too, because only its clone is ever shown.
        _escMenu.gameObject.SetActive(false);
        _gameOverMenu.gameObject.SetActive(false);
        _commDialog.gameObject.SetActive(false);
        _statusDialog.gameObject.SetActive(false);
        _warningDialog.gameObject.SetActive(false);
        _MarqueeController.gameObject.SetActive(false);
        _interactOption.SetActive(false);
        _optionsMenu.gameObject.SetActive(false);
        _bossHealth.gameObject.SetActive(false);
        _exitProgressWarning.gameObject.SetActive(false);

        // The confirmation helper is wired here, so calling ShowCommDialog before Start would
        // leave it with no dialog or HUD callback.
        _commDialogConfirmHandler.ShowGameplayUI = ShowGameplayUI;
        _commDialogConfirmHandler.Dialog = _commDialog;
        // Reapplies the static HUD toggle: for example, after ToggleHUD has set it false, a newly
        // created UI starts with the HUD at alpha 0.
        var alpha = _isHUDEnabled ? 1 : 0;
        _hud.GetComponent<CanvasGroup>().alpha = alpha;
        InputWrapper.Instance.ControllerDisconnected += OnControllerDisconnected;
        _started = true;
    }

    bool _started;

    // Called by Unity; Start subscribes on the first enable.
    private void OnEnable()
    {
        if (_started) InputWrapper.Instance.ControllerDisconnected += OnControllerDisconnected;
    }

    // The controller in use went away: the notice asks for it back and pauses until dismissed.
    void OnControllerDisconnected(string controllerName) => _controllerDisconnectedNotice?.Show(controllerName);

    public void ShowHUD()
    {
        _hud.gameObject.SetActive(true);
    }

    public void HideHUD()
    {
        _hud.gameObject.SetActive(false);
    }

    public void ShowEscMenu()
    {
        InputWrapper.Instance.PushHandlerSet(_menuControlHandler);
        _escMenu.gameObject.SetActive(true);
    }

    public void HideEscMenu()
    {
        _escMenu.gameObject.SetActive(false);
        InputWrapper.Instance.PopHandlerSet(_menuControlHandler);
    }

    /// <summary>
    /// The options menu replaces the esc menu while it is open, so either one counts as the esc
    /// menu being visible.
    /// </summary>
    public bool IsEscMenuVisible()
    {
        return _escMenu.gameObject.activeInHierarchy || _optionsMenu.gameObject.activeInHierarchy;
    }

    /// <summary>
    /// The esc menu is only deactivated here, so the menu handler it pushed stays on the input
    /// stack. When the options menu raises MenuClosing, HideOptions brings the esc menu back.
    /// </summary>
    public void ShowOptions()
    {
        _escMenu.gameObject.SetActive(false);
        _optionsMenu.gameObject.SetActive(true);
        _optionsMenu.MenuClosing += HideOptions;
    }

    public void HideOptions()
    {
        _optionsMenu.MenuClosing -= HideOptions;
        _optionsMenu.gameObject.SetActive(false);
        _escMenu.gameObject.SetActive(true);
    }

    /// <summary>
    /// Snaps the fader fully opaque with no tween and leaves the gameplay UI alpha untouched.
    /// </summary>
    public void FadeInstant()
    {
        _fader.alpha = 1f;
    }

    /// <summary>
    /// Starts the fader at transparent, then over one second fades the gameplay UI out and the
    /// fader in. Both tweens ignore time scale, so they still run when Time.timeScale is zero, and
    /// done fires when the fader reaches opaque.
    /// </summary>
    public void FadeToBlack(System.Action done)
    {
        _fader.alpha = 0f;
        LeanTween.alphaCanvas(_gameplayUI, 0f, 1f).setIgnoreTimeScale(true);
        LeanTween.alphaCanvas(_fader, 1f, 1f).setIgnoreTimeScale(true).setOnComplete(done);
    }

    /// <summary>
    /// Reverse of FadeToBlack over one second, starting from whatever alpha each group has now;
    /// done is called once the fader is transparent.
    /// </summary>
    public void FadeIn(System.Action done)
    {
        LeanTween.alphaCanvas(_gameplayUI, 1f, 1f).setIgnoreTimeScale(true);
        LeanTween.alphaCanvas(_fader, 0f, 1f).setIgnoreTimeScale(true).setOnComplete(done);
    }

    public void ShowGameOverMenu()
    {
        InputWrapper.Instance.PushHandlerSet(_menuControlHandler);
        _gameOverMenu.gameObject.SetActive(true);
    }

    public void HideGameOverMenu()
    {
        _gameOverMenu.gameObject.SetActive(false);
        InputWrapper.Instance.PopHandlerSet(_menuControlHandler);
    }

    public bool IsGameOverMenuVisible()
    {
        return _gameOverMenu.gameObject.activeInHierarchy;
    }

    /// <summary>
    /// Shows the dialog and registers the callback on its ok event. The menu handler is pushed only
    /// when confirmation is required, so the dialog takes input only in that case.
    /// </summary>
    public void ShowCommDialog(GallaLia.DialogEntry[] entries, bool requiresConfirm, UnityAction confirm)
    {
        _commDialog.gameObject.SetActive(true);
        _commDialog.RequiresConfirm = requiresConfirm;
        _commDialog.SetTitle(entries);
        _commDialog.SetBody(entries);
        _commDialogConfirmHandler.RegisterConfirmHandler(confirm);
        if (requiresConfirm)
        {
            InputWrapper.Instance.PushHandlerSet(_menuControlHandler);
        }
    }

    public void AdvanceCommDialog()
    {
        _commDialog.OnOkButton();
    }

    /// <summary>
    /// Pops only when RequiresConfirm is true, mirroring the push in ShowCommDialog, so
    /// RequiresConfirm must not change while the dialog is open. Reset then detaches any callback
    /// that was never confirmed.
    /// </summary>
    public void HideCommDialog()
    {
        if (_commDialog.RequiresConfirm)
        {
            InputWrapper.Instance.PopHandlerSet(_menuControlHandler);
        }
        
        _commDialogConfirmHandler.Reset();
        _commDialog.gameObject.SetActive(false);
    }

    /// <summary>
    /// Uses activeSelf, unlike the other visibility checks, so it reports the dialog's own flag
    /// even when a parent is inactive.
    /// </summary>
    public bool IsCommDialogVisible()
    {
        return _commDialog.gameObject.activeSelf;
    }

    public void ShowUpgradeMenu()
    {
        GameObject dialog = _upgradeMenu.gameObject;

        InputWrapper.Instance.PushHandlerSet(_menuControlHandler);

        dialog.SetActive(true);
    }

    public void HideUpgradeMenu()
    {
        _upgradeMenu.gameObject.SetActive(false);
         InputWrapper.Instance.PopHandlerSet(_menuControlHandler);
    }

    public bool IsUpgradeMenuVisible()
    {
        return _upgradeMenu.gameObject.activeInHierarchy;
    }

    /// <summary>
    /// Counts only the input-taking panels, with the options menu included through
    /// IsEscMenuVisible. Status and warning messages and boss health do not count.
    /// </summary>
    public bool AreAnyMenusVisible()
    {
        return IsEscMenuVisible() || IsGameOverMenuVisible() || IsUpgradeMenuVisible() || IsCommDialogVisible() ||
            IsExitProgressWarningVisible();
    }

    /// <summary>
    /// Adds the message with a callback to run when it is done, then makes sure the dialog is
    /// active.
    /// </summary>
    public void ShowStatusDialog(string body, UnityAction done)
    {
        _statusDialog.AddMessage(body, done);
        _statusDialog.gameObject.SetActive(true);
    }

    public void ShowStatusDialog(string body, params string[] args)
    {
        _statusDialog.AddMessage(body, args);
        _statusDialog.gameObject.SetActive(true);
    }

    public void ShowStatusDialog(string body)
    {
        // The null is cast to UnityAction so that the callback overload of AddMessage is chosen
        // instead of its params string[] form.
        _statusDialog.AddMessage(body, (UnityAction)null);
        _statusDialog.gameObject.SetActive(true);
    }

    public void ShowStatusDialog(string[] body)
    {
        _statusDialog.AddMessage(body, (UnityAction)null);
        _statusDialog.gameObject.SetActive(true);
    }

    public void ShowStatusDialog(string[] body, UnityAction done)
    {
        _statusDialog.AddMessage(body, done);
        _statusDialog.gameObject.SetActive(true);
    }

    /// <summary>
    /// Hides the dialog only once it reports no message showing, so removing one of two messages
    /// keeps it visible.
    /// </summary>
    public void RemoveStatusMessage(string body)
    {
        _statusDialog.RemoveMessage(body);
        if (_statusDialog != null && !_statusDialog.IsShowingMessage())
        {
            _statusDialog.gameObject.SetActive(false);
        }
    }

    public void RemoveStatusMessage(string[] body)
    {
        _statusDialog.RemoveMessage(body);
        if (_statusDialog != null && !_statusDialog.IsShowingMessage())
        {
            _statusDialog.gameObject.SetActive(false);
        }
    }

    public void AdvanceStatusDialog()
    {
        _statusDialog.Advance();
    }

    /// <summary>
    /// Drops every message at once and hides the dialog; PlayerDied relies on this.
    /// </summary>
    public void HideStatusDialog()
    {
        if (_statusDialog != null)
        {
            _statusDialog.RemoveAll();
            _statusDialog.gameObject.SetActive(false);
        }
    }

    public bool IsStatusDialogVisible()
    {
        return _statusDialog.gameObject.activeInHierarchy;
    }

    /// <summary>
    /// Same message handling as the status dialog, but on a separate StatusDialog instance, so
    /// warnings and status messages are shown and cleared independently.
    /// </summary>
    public void ShowWarningMessage(string body)
    {
        _warningDialog.AddMessage(body, (UnityAction)null);
        _warningDialog.gameObject.SetActive(true);
    }

    public void RemoveWarningMessage(string body)
    {
        _warningDialog.RemoveMessage(body);
        if (_warningDialog != null && !_warningDialog.IsShowingMessage())
        {
            _warningDialog.gameObject.SetActive(false);
        }
    }

    public void HideWarningMessage()
    {
        if (_warningDialog != null)
        {
            _warningDialog.RemoveAll();
            _warningDialog.gameObject.SetActive(false);
        }
    }

    public bool IsWarningMessageVisible()
    {
        return _warningDialog.gameObject.activeInHierarchy;
    }

    /// <summary>
    /// Moves the single shared prompt onto attachTo with worldPositionStays false, so it keeps its
    /// local layout under the new parent. The text is also set here, so it is correct in the same
    /// frame the prompt is shown.
    /// </summary>
    public void ShowInteractOption(GameObject attachTo)
    {
        InteractOptionInstance.SetActive(true);
        InteractOptionInstance.GetComponentInChildren<TMP_Text>().text = GallaLia.LocalizationManager.Instance.ReplaceSubstitutions(GallaLia.LocalizationManager.INTERACT_TOKEN);

        if (InteractOptionInstance.transform.parent != attachTo.transform)
        {
            InteractOptionInstance.transform.SetParent(attachTo.transform, false);
        }
    }

    /// <summary>
    /// Hides the prompt only if it is still attached to the caller, so a late remove from an object
    /// the player has left cannot hide the prompt now shown on another one.
    /// </summary>
    public void RemoveInteractOption(GameObject attachedTo)
    {
        if (InteractOptionInstance.transform.parent == attachedTo.transform)
        {
            InteractOptionInstance.SetActive(false);
        }
    }

    /// <summary>
    /// Cancels any LeanTween tweens still running on the shared notice before restarting it on this
    /// door. The Animator then gets the key index, a locked flag and a Reset trigger so it replays
    /// from the start.
    /// </summary>
    public void ShowLockedDoorNotification(GameObject doorObject, int keyIdx)
    {
        GameObject notification = LockedDoorNotificationInstance;

        if (notification.activeSelf)
        {
            LeanTween.cancel(notification);
        }
        notification.SetActive(true);
        if (notification.transform.parent != doorObject.transform)
        {
            notification.transform.SetParent(doorObject.transform, false);
        }
        Animator animator = notification.GetComponent<Animator>();
        animator.SetInteger("LockId", keyIdx);
        animator.SetBool("Locked", true);
        animator.SetTrigger("Reset");
    }

    /// <summary>
    /// Identical to ShowLockedDoorNotification except that Locked is set false, so the same
    /// animator plays the unlocked state for keyIdx.
    /// </summary>
    public void ShowUnlockDoorNotification(GameObject doorObject, int keyIdx)
    {
        GameObject notification = LockedDoorNotificationInstance;

        if (notification.activeSelf)
        {
            LeanTween.cancel(notification);
        }
        notification.SetActive(true);
        if (notification.transform.parent != doorObject.transform)
        {
            notification.transform.SetParent(doorObject.transform, false);
        }
        Animator animator = notification.GetComponent<Animator>();
        animator.SetInteger("LockId", keyIdx);
        animator.SetBool("Locked", false);
        animator.SetTrigger("Reset");
    }

    public void ShowHurtMarquee()
    {
        _MarqueeController.gameObject.SetActive(true);
        _MarqueeController.ShowMarqueeHurt();
    }

    public void ShowSavingOverlay()
    {
        _savingOverlay.SetActive(true);
    }

    public void HideSavingOverlay()
    {
        _savingOverlay.SetActive(false);
    }

    public void ShowLoadingOverlay()
    {
        _loadingOverlay.SetActive(true);
    }

    public void HideLoadingOverlay()
    {
        _loadingOverlay.SetActive(false);
    }

    /// <summary>
    /// Activates the meter before setting it; UpdateBossHealth only sets values and leaves a hidden
    /// meter hidden.
    /// </summary>
    public void ShowBossHealth(float current, float max)
    {
        _bossHealth.gameObject.SetActive(true);
        _bossHealth.SetHealth(current, max);
    }

    public void UpdateBossHealth(float current, float max)
    {
        _bossHealth.SetHealth(current, max);
    }

    public void HideBossHealth()
    {
        _bossHealth.gameObject.SetActive(false);
    }

    public void ShowExitProgressWarning()
    {
        InputWrapper.Instance.PushHandlerSet(_menuControlHandler);
        _exitProgressWarning.gameObject.SetActive(true);
    }

    public void HideExitProgressWarning()
    {
        _exitProgressWarning.gameObject.SetActive(false);
        InputWrapper.Instance.PopHandlerSet(_menuControlHandler);
    }

    public bool IsExitProgressWarningVisible()
    {
        return _exitProgressWarning.gameObject.activeInHierarchy;
    }

    /// <summary>
    /// Flips the static flag and applies it through CanvasGroup alpha, so the HUD object stays
    /// active while it is invisible.
    /// </summary>
    public void ToggleHUD()
    {
        _isHUDEnabled = !_isHUDEnabled;
        var alpha = _isHUDEnabled ? 1 : 0;
        _hud.GetComponent<CanvasGroup>().alpha = alpha;
    }

    /// <summary>
    /// Acts on the HUD alone; ShowGameplayUI is the callback the comm dialog confirmation runs.
    /// </summary>
    public void HideGameplayUI()
    {
        HideHUD();
    }

    public void ShowGameplayUI()
    {
        ShowHUD();
    }

    /// <summary>
    /// Clears boss health, any open options or esc menu, and all status and warning messages, so
    /// none of them stay on screen after the player dies. The menus are switched off directly
    /// rather than through HideEscMenu or HideOptions.
    /// </summary>
    public void PlayerDied()
    {
        HideBossHealth();

        if (_optionsMenu.gameObject.activeInHierarchy)
        {
            _optionsMenu.MenuClosing -= HideOptions;
            _optionsMenu.gameObject.SetActive(false);
            InputWrapper.Instance.PopHandlerSet(_menuControlHandler);
        }

        if (_escMenu.gameObject.activeInHierarchy)
        {
            _escMenu.gameObject.SetActive(false);
            InputWrapper.Instance.PopHandlerSet(_menuControlHandler);
        }

        HideStatusDialog();
        HideWarningMessage();
    }
}
