/*
 * Shows a conversation as a series of entries, each with a speaker name localized from the "names"
 * table and a body text split on line breaks into segments shown one at a time. SetTitle and
 * SetBody fill parallel lists that advance together, so entry i's speaker goes with body i. A
 * countdown in Update is armed whenever the buttons are disabled. It either unlocks the OK button
 * after a short delay or, when no confirm is required, advances the text by itself after the
 * display time. Each advance moves to the next segment, then to the next entry, and raises ok once
 * every entry is used up.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using System.Collections.Generic;
using TMPro;
using GallaLia;

[RequireComponent(typeof(MenuHandler))]
public class CommDialog : MonoBehaviour {

	#region INSPECTOR EDITED FIELDS

	[SerializeField] private Button _okButton;
	[SerializeField] private TextMeshProUGUI _title;
	[SerializeField] private TextMeshProUGUI _body;
	[SerializeField] private Animator _animator;
	[SerializeField, Tooltip("Display time for each segment in seconds if the OK button isn't used")] private float _displayTime = 5f;
	[SerializeField, Tooltip("Delay before button is shown")] private float _buttonDelayTime = 0.2f;
	#endregion

	[System.Serializable]
	public class OkEvent : UnityEvent {}

	public OkEvent ok;

	/// <summary>
	/// Splitting on both characters and dropping empty entries turns "A\r\nB" into the two segments
	/// "A" and "B".
	/// </summary>
	private readonly char[] NEWLINE_CHARACTERS = { '\n', '\r' };
	private List<string> _titleText;
	private int         _currentTitleText;
	private List<string> _bodyText;
	private int         _currentBodyText;
	/// <summary>
	/// Seconds left on the countdown that Update runs; zero or below means idle, and it counts in
	/// unscaled time so it runs while the time scale is zero.
	/// </summary>
	private float       _delayTime;

	private bool           _requiresConfirm = true;
	private string         _fullBodyText;
	private string[]       _currentBodyTextLines;
	private int            _segmentIndex;

	/// <summary>
	/// The setter only restarts the OK pulse if the button is already clickable, and it does not
	/// re-arm the countdown, which picks up the new mode at the next disable.
	/// </summary>
	public bool RequiresConfirm
	{
		get { return _requiresConfirm; }
		set
		{
			_requiresConfirm = value;
			_okButton.gameObject.SetActive(value);

			if (value && _okButton.interactable) {
				// Make the OK button sparkle
				LeanTween.alpha(_okButton.gameObject, 0.8f, 0.25f).setLoopPingPong();
			}
		}
	}

	/// <summary>
	/// Any other speaker key falls back to "DEFAULT", so "joule" plays "JOULE" and "Guard" plays
	/// "DEFAULT".
	/// </summary>
	private readonly List<string> ValidAvatars = new List<string> { "JOULE", "DELTA", "ALIEN QUEEN", "DEFAULT" };

	void Awake()
	{
		_animator = GetComponent<Animator>();
	}

	void Update()
	{
		// When the countdown crosses zero, EnableButtons runs once, and nothing more happens until
		// something re-arms it.
		if (_delayTime > 0f) {
			_delayTime -= Time.unscaledDeltaTime;
			if (_delayTime <= 0f) {
				EnableButtons();
			}
		}

		// Stepping the animator by hand with unscaled time keeps portraits moving when the time
		// scale is zero, but only while a confirm is required.
		if (_requiresConfirm) {
			// Make avatar images animate
			_animator.Update(Time.unscaledDeltaTime);
		}
	}

	/// <summary>
	/// Pass the same entries as to SetBody, since advancing moves the title and body indices
	/// together.
	/// </summary>
	public void SetTitle(DialogEntry[] entries)
	{
		_titleText = new List<string>(entries.Length);
		for(int i=0;i<entries.Length;i++)
		{
			_titleText.Add(entries[i].CharacterName);
		}
		ShowTitleText(0);
	}

	void ShowTitleText(int idx)
	{
		// An out-of-range index leaves the current title and portrait unchanged.
		if( idx >= 0 && idx < _titleText.Count )
		{
			_currentTitleText = idx;
			string text = LocalizationManager.Instance.GetText("names", _titleText[idx]);
			_title.text = text;

			GetAvatar(_titleText[idx]);
		}
	}

	/// <summary>
	/// This overload gives one entry and adds no title for it.
	/// </summary>
	public void SetBody(string bodyText)
	{
		_bodyText = new List<string>( 1 );
		_bodyText.Add( bodyText );
		ShowBodyText( 0 );
	}

	public void SetBody(DialogEntry[] entries)
	{
		_bodyText = new List<string>(entries.Length);
		for( int i=0; i<entries.Length; i++ )
		{
			_bodyText.Add( entries[i].DialogBody );
		}
		ShowBodyText( 0 );
	}

	void ShowBodyText( int idx )
	{
		if( idx >= 0 && idx < _bodyText.Count )
		{
			_currentBodyText = idx;
			string text = LocalizationManager.Instance.GetText(_bodyText[idx]);
			_fullBodyText = text;
			// Restarts at the first segment and arms the countdown for the current mode.
			_currentBodyTextLines = _fullBodyText.Split( NEWLINE_CHARACTERS, System.StringSplitOptions.RemoveEmptyEntries );
			_segmentIndex = 0;
			ShowBodyTextSegment( 0 );

			if (!_requiresConfirm) {
				_delayTime = _displayTime;
			} else {
				_delayTime = _buttonDelayTime;
			}
		}
	}

	void GetAvatar(string avatarKey)
	{
		string avatarName = avatarKey.ToUpper();
		if (!ValidAvatars.Contains(avatarName)) {
			avatarName = "DEFAULT";
		}
		ShowAvatar(avatarName);
	}

	void ShowAvatar(string avatarName)
	{
		_animator.SetTrigger(avatarName);
	}

	void HideAvatar()
	{
		_animator.SetTrigger("Reset");
	}

	public void OnEnable()
	{
		LocalizationManager.Instance.LanguageChanged += OnLocalizationChanged;
		DisableButtons();
	}

	void OnDisable()
	{
		LocalizationManager.Instance.LanguageChanged -= OnLocalizationChanged;
	}

	/// <summary>
	/// Locks input, stops the OK pulse and snaps the button back to full opacity, then re-arms the
	/// countdown so EnableButtons runs again after the delay.
	/// </summary>
	void DisableButtons()
	{
		_okButton.interactable = false;
		LeanTween.cancel(_okButton.gameObject);
		LeanTween.alpha(_okButton.gameObject, 1f, 0f);
		GetComponent<MenuHandler>().enabled = false ;
		_delayTime = _requiresConfirm ? _buttonDelayTime : _displayTime;
	}

	/// <summary>
	/// In auto mode each countdown expiry calls OnOkButton, which advances and re-arms, until the
	/// last entry finishes and ok fires.
	/// </summary>
	public void EnableButtons()
	{
		if (_requiresConfirm) {
			// Only enable the OK button, text is advanced manually
			_okButton.interactable = true;
			LeanTween.alpha(_okButton.gameObject, 0.8f, 0.25f).setLoopPingPong();
			GetComponent<MenuHandler>().enabled = true;
		}
		else
		{
			// We're not waiting for a confirm, so advance the text automatically
			OnOkButton();
		}
	}

	void ShowBodyTextSegment(int segmentIndex)
	{
		if( segmentIndex < _currentBodyTextLines.Length )
		{
			_body.text = _currentBodyTextLines[ segmentIndex ];
		}
		else
		{
			Debug.LogWarningFormat( "Current text does not have {0} segments.", segmentIndex );
		}
	}

	/// <summary>
	/// Returns false when the current entry has no more segments, leaving _segmentIndex past its
	/// end.
	/// </summary>
	bool ShowNextBodyTextSegment()
	{
		++_segmentIndex;
		while( (_segmentIndex < _currentBodyTextLines.Length) && (string.IsNullOrEmpty(_currentBodyTextLines[_segmentIndex])) )
		{
			++_segmentIndex;
		}

		if( _segmentIndex < _currentBodyTextLines.Length )
		{
			ShowBodyTextSegment( _segmentIndex );
			return true;
		}

		return false;
	}

	/// <summary>
	/// With two entries whose first body is "A\nB", successive calls show "B" and then entry two.
	/// The call after entry two's last segment returns false, which OnOkButton turns into the ok
	/// event.
	/// </summary>
	bool AdvanceBodyText()
	{
		if( _currentBodyText < _bodyText.Count )
		{
			DisableButtons();

			if( !ShowNextBodyTextSegment() )
			{
				++_currentTitleText;
				++_currentBodyText;
				if( _currentBodyText < _bodyText.Count )
				{
					ShowTitleText( _currentTitleText );
					ShowBodyText( _currentBodyText );
				}
				else
				{
					return false;
				}
			}
			return true;
		}
		return false;
	}

	public void OnOkButton()
	{
		if( !AdvanceBodyText() )
		{
			ok?.Invoke();
		}
	}

	/// <summary>
	/// Advances like OK but never raises ok, so past the last segment nothing further is shown.
	/// </summary>
	public void OnMoreButton()
	{
		AdvanceBodyText();
	}

	/// <summary>
	/// Re-reads the current entry in the new language and keeps the segment position; if the new
	/// text has fewer segments, the line already shown stays.
	/// </summary>
	void OnLocalizationChanged()
	{
		if( _currentBodyText < _bodyText.Count )
		{
			string text = LocalizationManager.Instance.GetText(_bodyText[_currentBodyText]);
			_fullBodyText = text;
			_currentBodyTextLines = _fullBodyText.Split( NEWLINE_CHARACTERS, System.StringSplitOptions.RemoveEmptyEntries );
			while( (_segmentIndex < _currentBodyTextLines.Length) && (string.IsNullOrEmpty(_currentBodyTextLines[_segmentIndex])) )
			{
				++_segmentIndex;
			}

			if( _segmentIndex < _currentBodyTextLines.Length )
			{
				ShowBodyTextSegment( _segmentIndex );
			}
		}
	}
}
