/*
 * Routes named triggers to handlers. Each trigger string maps to one UnityEvent, created the first
 * time a handler registers for it. Trigger invokes every listener of that event with the actor,
 * source, name and optional data. The static instance points to the most recent object to run
 * Awake, and an error is logged if one already existed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public class TriggerSystem : MonoBehaviour
{
	public static TriggerSystem instance;
	private readonly Dictionary<string, TriggerEvent> triggers = new Dictionary<string, TriggerEvent>();

	private void Awake()
	{
		if (instance != null)
		{
			Debug.LogError("Only one trigger system should exist per level");
		}
		instance = this;
	}

	public void RegisterTriggerHandler(string trigger, UnityAction<GameObject, GameObject, string, object> triggerCall)
	{
		TriggerEvent triggerEvent = null;
		// Entries are never removed from the dictionary, even after their last listener is gone.
		if (!triggers.TryGetValue(trigger, out triggerEvent))
		{
			triggerEvent = new TriggerEvent();
			triggers.Add(trigger, triggerEvent);
		}
		triggerEvent.AddListener(triggerCall);
	}

	public void RemoveTriggerHandler(string trigger, UnityAction<GameObject, GameObject, string, object> triggerCall)
	{
		TriggerEvent triggerEvent = null;
		if (triggers.TryGetValue(trigger, out triggerEvent))
		{
			triggerEvent.RemoveListener(triggerCall);
		}
	}

	public void Trigger(GameObject actor, GameObject source, string trigger, object data = null)
	{
		// Only null or empty names log an error; names with no registered handlers are ignored
		// without any message.
		if(String.IsNullOrEmpty(trigger))
		{
			Debug.LogErrorFormat("Empty trigger called from {0}", source != null ? source.name : "(none)");
			return;
		}
		TriggerEvent triggerEvent = null;
		if (triggers.TryGetValue(trigger, out triggerEvent))
		{
			triggerEvent.Invoke( actor, source, trigger, data );
		}
	}

	/// <summary>
	/// Named subclass of the four-argument generic UnityEvent that holds a trigger's listeners.
	/// </summary>
	public class TriggerEvent : UnityEvent<GameObject, GameObject, string, object> { }
}
