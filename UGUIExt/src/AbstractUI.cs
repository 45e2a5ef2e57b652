/*
 * Base component that defers drawing. Repaint only sets a flag, and Update calls paint at most
 * once per frame when the flag is set, so many changes within one frame cost a single paint.
 * PaintImmediately draws at once for callers that cannot wait.
 */
using UnityEngine;

namespace UGUIExt
{
	public class AbstractUI :MonoBehaviour
	{
		private bool _enabled = true;
		private RectTransform _rectTransform;
		private bool _repaint;
		
		public virtual bool enabled{
			get{
				return _enabled;
			}
			set{
				if(_enabled!=value){
					_enabled=value;
					Repaint();
				}
			}
		}

		public  RectTransform rectTransform{get{
			if(_rectTransform==null){
				// Cached on first use; this is null if the transform is not a RectTransform.
				_rectTransform=transform as RectTransform;
			}
			return _rectTransform;
		}}
		

		public virtual Vector2 position2D{
			get{
				return rectTransform.anchoredPosition;
			}
			set{
				rectTransform.anchoredPosition = value;
			}
		}
		public virtual Vector2 size{
			get{
				return new Vector2(rectTransform.rect.width,rectTransform.rect.height);
			}
			set{
				rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, value.x);
				rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, value.y);
			}
		}
		
		
		protected virtual void Awake(){
			
		}
		

		protected virtual void Start(){
			
		}
		
		
		protected virtual void Update(){
			if(_repaint){
				_repaint=false;
				paint();
			}
		}
		
		
		protected virtual void paint(){}
		
		
		public virtual void Reset(){}
		
		
		public void Repaint(){
			_repaint=true;
		}

		public void PaintImmediately(){
			// Clears the flag so the next Update does not paint a second time.
			_repaint=false;
			paint();
		}

		protected virtual void OnDestroy(){

		}
	}
}
