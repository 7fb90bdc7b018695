/*
 * Drives the RectTransform's width and height to the content's min or preferred layout size, like
 * a content size fitter, but clamps each axis to an optional maximum. The layout system calls
 * SetLayoutHorizontal then SetLayoutVertical; the horizontal pass clears the driven-property
 * tracker and each pass re-registers its own axis. Property setters, enabling and dimension
 * changes mark the layout for rebuild, and disabling releases the driven properties.
 */
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System;
using UnityEngine;

namespace GallaLia
{
	/// <summary>
	/// Resize the RectTransform to fit the size of its content.
	/// </summary>
	[ExecuteAlways]
	[RequireComponent(typeof(RectTransform))]
	[AddComponentMenu("Layout/Multi-Axis Content Size Fitter")]
	public class MultiAxisContentSizeFitter : UIBehaviour, ILayoutSelfController
	{
		public enum FitMode
		{
			Unconstrained,
			MinSize,
			PreferredSize,
		}

		[SerializeField] protected FitMode m_HorizontalFit = FitMode.Unconstrained;
		[SerializeField] protected FitMode m_VerticalFit = FitMode.Unconstrained;
		
		/// <summary>
		/// Zero means no limit on that axis.
		/// </summary>
		[SerializeField] protected float m_maxWidth = 0f;
		[SerializeField] protected float m_maxHeight = 0f;

		[NonSerialized] private RectTransform m_Rect;
		/// <summary>
		/// Records which size components this fitter drives, so they appear locked in the
		/// Inspector; cleared on disable and at the start of each horizontal pass.
		/// </summary>
		private DrivenRectTransformTracker m_Tracker;

		/// <summary>
		/// The fit mode to use to determine the width.
		/// </summary>
		public FitMode horizontalFit { get { return m_HorizontalFit; } set { if (SetStruct(ref m_HorizontalFit, value)) SetDirty(); } }

		/// <summary>
		/// The fit mode to use to determine the height.
		/// </summary>
		public FitMode verticalFit { get { return m_VerticalFit; } set { if (SetStruct(ref m_VerticalFit, value)) SetDirty(); } }
		
		public float maxWidth { get { return m_maxWidth; } set { if (SetStruct(ref m_maxWidth, value)) SetDirty(); } }
		public float maxHeight { get { return m_maxHeight; } set { if (SetStruct(ref m_maxHeight, value)) SetDirty(); } }


		private RectTransform rectTransform
		{
			get
			{
				if (m_Rect == null)
					m_Rect = GetComponent<RectTransform>();
				return m_Rect;
			}
		}

		protected MultiAxisContentSizeFitter()
		{ }

		protected override void OnEnable()
		{
			base.OnEnable();
			SetDirty();
		}

		protected override void OnDisable()
		{
			m_Tracker.Clear();
			// Rebuilds so the surrounding layout reflows once this object's size is no longer
			// driven.
			LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
			base.OnDisable();
		}

		protected override void OnRectTransformDimensionsChange()
		{
			SetDirty();
		}
		
		private void HandleSelfFittingAlongAxis(int axis)
		{
			FitMode fitting = (axis == 0 ? horizontalFit : verticalFit);
			if (fitting == FitMode.Unconstrained)
			{
				// Keep a reference to the tracked transform, but don't control its properties:
				m_Tracker.Add(this, rectTransform, DrivenTransformProperties.None);
				return;
			}

			float sizeMax = axis == 0 ? m_maxWidth : m_maxHeight;
			// A limit of 0 becomes float.MaxValue: with maxWidth 300 and a preferred width of 500
			// the width becomes 300, and with maxWidth 0 it stays 500.
			sizeMax = sizeMax == 0 ? float.MaxValue : sizeMax;
			
			m_Tracker.Add(this, rectTransform, (axis == 0 ? DrivenTransformProperties.SizeDeltaX : DrivenTransformProperties.SizeDeltaY));
			

			// Set size to min or preferred size
			if (fitting == FitMode.MinSize)
				rectTransform.SetSizeWithCurrentAnchors((RectTransform.Axis)axis, Mathf.Min(LayoutUtility.GetMinSize(m_Rect, axis), sizeMax));
			else
				rectTransform.SetSizeWithCurrentAnchors((RectTransform.Axis)axis, Mathf.Min(LayoutUtility.GetPreferredSize(m_Rect, axis), sizeMax));
		}

		public virtual void SetLayoutHorizontal()
		{
			// Clearing here and not in the vertical pass keeps the X entry added now when
			// SetLayoutVertical later adds Y.
			m_Tracker.Clear();
			HandleSelfFittingAlongAxis(0);
		}

		public virtual void SetLayoutVertical()
		{
			HandleSelfFittingAlongAxis(1);
		}

		protected void SetDirty()
		{
			// Inactive objects skip the rebuild; OnEnable marks the layout dirty when they become
			// active.
			if (!IsActive())
				return;

			LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
		}

		/// <summary>
		/// Returns true only when the value changed, so the setters mark the layout dirty only on
		/// real changes.
		/// </summary>
		public static bool SetStruct<T>(ref T currentValue, T newValue) where T : struct
		{
			if (currentValue.Equals(newValue))
				return false;

			currentValue = newValue;
			return true;
		}
	}
}
