// Stand-in for the Unity engine: Transform and RectTransform (hierarchy and a plain size, no layout maths).
using System.Collections.Generic;

namespace UnityEngine
{
	public class Transform : Component
	{
		private Transform _parent;
		private readonly List<Transform> _children = new List<Transform>();

		public Transform parent { get { return _parent; } set { SetParent(value); } }
		public int childCount { get { return _children.Count; } }
		public Transform GetChild(int index) { return _children[index]; }

		/// <summary>
		/// The two-argument form ignores worldPositionStays: there are no positions to keep.
		/// </summary>
		public void SetParent(Transform parent) { SetParent(parent, true); }

		/// <summary>A new parent puts this transform last among its children; the same parent changes nothing.</summary>
		public void SetParent(Transform parent, bool worldPositionStays)
		{
			if (parent == _parent) return;
			if (_parent != null) _parent._children.Remove(this);
			_parent = parent;
			if (parent != null) parent._children.Add(this);
		}

		public void SetSiblingIndex(int index)
		{
			if (_parent == null) return;
			_parent._children.Remove(this);
			_parent._children.Insert(System.Math.Min(index, _parent._children.Count), this);
		}

		internal virtual void CopyLayout(Transform source) { }
	}

	public class RectTransform : Transform
	{
		public enum Axis { Horizontal, Vertical }

		private Vector2 _size;

		public Vector2 anchoredPosition { get; set; }
		/// <summary>
		/// Starts at 0,0; Unity offsets it by the pivot, x = -width/2 at the default centre pivot.
		/// </summary>
		public Rect rect { get { return new Rect(0, 0, _size.x, _size.y); } }

		public void SetSizeWithCurrentAnchors(Axis axis, float size)
		{
			if (axis == Axis.Horizontal) _size.x = size; else _size.y = size;
		}

		internal override void CopyLayout(Transform source)
		{
			RectTransform r = (RectTransform)source;
			anchoredPosition = r.anchoredPosition;
			_size = r._size;
		}
	}
}
