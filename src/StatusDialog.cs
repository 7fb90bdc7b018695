/*
 * Shows a queue of localized status messages one at a time, the head in a TextMeshPro field.
 * AddMessage variants enqueue and redraw the head, Advance pops it, fires its completion event and
 * shows the next or hides the dialog, and Update moves on after a fixed real-time delay for heads
 * marked to auto-advance. RemoveMessage variants drop entries by text.
 */
using GallaLia;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

public class StatusDialog : MonoBehaviour
{
	[System.Serializable]
	public class CompleteEvent : UnityEvent { }

	[System.Serializable]
	public class StatusDialogMessage
	{
		public string text;
		public string[] args;
		public bool autoAdvance;
		public CompleteEvent done = new CompleteEvent();
	}

	private readonly List<StatusDialogMessage> _bodyText = new List<StatusDialogMessage>(20);

	[SerializeField]
	[Tooltip("Time in seconds the message is displayed")]
	private float _displayTime = 3f;

	[SerializeField]
	private TextMeshProUGUI _body;

	private float _delayTime;

	void Update()
	{
		if (_bodyText.Count == 0)
		{
			return;
		}

		StatusDialogMessage currentMsg = _bodyText[0];
		// The countdown uses unscaled time, so it runs while the game is paused; it resets to the
		// display time on enable and after each advance it triggers.
		if (_delayTime > 0 && currentMsg.autoAdvance)
		{
			_delayTime -= Time.unscaledDeltaTime;
			if (_delayTime <= 0)
			{
				_delayTime = _displayTime;
				Advance();
			}
		}
	}

	private void _AddMessage(string bodyText, string[] args, bool autoAdvance, UnityAction done = null)
	{
		var msg = new StatusDialogMessage
		{
			autoAdvance = autoAdvance,
			text = bodyText,
			args = args
		};
		if (done != null)
		{
			msg.done.AddListener(done);
		}
		_bodyText.Add(msg);
	}

	public void AddMessage(string bodyText, string[] args)
	{
		if (this.gameObject == null)
		{
			return;
		}
		_AddMessage(bodyText, args, false, null);
		ShowBodyText();
	}

	public void AddMessage(string bodyText, UnityAction done = null)
	{
		if (this.gameObject == null)
		{
			return;
		}
		_AddMessage(bodyText, null, done != null, done);
		ShowBodyText();
	}

	public void AddMessage(string[] bodyTexts, UnityAction done = null)
	{
		if (this.gameObject == null)
		{
			return;
		}
		for (int i = 0; i < bodyTexts.Length; i++)
		{
			bool isLast = i == bodyTexts.Length - 1;
			// All but the last message auto-advance; the last does so only when a callback is
			// given, and only it carries the callback.
			_AddMessage(bodyTexts[i], null, !isLast || done != null, isLast ? done : null);
		}
		ShowBodyText();
	}

	public void RemoveMessage(string bodyText)
	{
		if (this.gameObject == null)
		{
			return;
		}
		// A matching head is advanced, firing its event, and later duplicates stay; otherwise
		// every queued match is removed without firing.
		if (_bodyText.Count > 0 && _bodyText[0].text.Equals(bodyText))
		{
			Advance();
			return;
		}
		for (int i = _bodyText.Count - 1; i >= 0; i--)
		{
			if (_bodyText[i].text.Equals(bodyText))
			{
				_bodyText.RemoveAt(i);
			}
		}
	}

	public void RemoveMessage(string[] bodyTexts)
	{
		if (this.gameObject == null)
		{
			return;
		}
		bool wasTop = false;
		for (int i = bodyTexts.Length - 1; i >= 0; i--)
		{
			string txt = bodyTexts[i];
			for (int j = _bodyText.Count - 1; j >= 0; j--)
			{
				if (_bodyText[j].text.Equals(txt))
				{
					wasTop |= j == 0;
					_bodyText.RemoveAt(j);
					// Only the last-queued match of each text is removed.
					break;
				}
			}
		}
		if (wasTop)
		{
			if (_bodyText.Count > 0)
			{
				ShowBodyText();
			}
			else if (this.gameObject != null)
			{
				this.gameObject.SetActive(false);
			}
		}
	}

	public void RemoveAll()
	{
		if (this.gameObject == null)
		{
			return;
		}
		_bodyText.Clear();
	}

	private void ShowBodyText()
	{
		// Args are localization keys too; each is localized before String.Format fills the
		// placeholders of the localized text.
		string text = LocalizationManager.Instance.GetText(_bodyText[0].text);
		if (_bodyText[0].args != null)
		{
			string[] args = new string[_bodyText[0].args.Length];
			for (int i = 0; i < _bodyText[0].args.Length; i++)
			{
				args[i] = LocalizationManager.Instance.GetText(_bodyText[0].args[i]);
			}
			text = String.Format(text, args);
		}
		_body.text = text;
	}

	public void OnEnable()
	{
		_delayTime = _displayTime;
	}

	public void Advance()
	{
		if (this.gameObject == null)
		{
			return;
		}
		StatusDialogMessage msg = null;
		if (_bodyText.Count > 0)
		{
			msg = _bodyText[0];
			_bodyText.RemoveAt(0);
			msg.done?.Invoke();
		}
		if (_bodyText.Count > 0)
		{
			ShowBodyText();
		}
		else if (msg?.done != null)
		{
			this.gameObject.SetActive(false);
		}
	}

	public bool IsShowingMessage()
	{
		if (this.gameObject == null)
		{
			return false;
		}
		return _bodyText.Count > 0;
	}
}
