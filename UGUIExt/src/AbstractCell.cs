/*
 * A clickable cell that holds a data object, an index and visual state flags, and redraws through
 * the deferred paint of its base class. Setting data marks it stale and enables the cell only for
 * non-null data. Pointer events, handled only while enabled, update the rollover and pressed
 * flags, call an overridable hook and queue a repaint, and a left click also fires onClick. paint
 * redraws the data once per change, then passes the state to each graphic in graphicGroup.
 */
using Libs;
using Libs.Core;
using UnityEngine;
using UnityEngine.EventSystems;

namespace UGUIExt   
{
	public class AbstractCell :AbstractUI, IPointerClickHandler,IPointerEnterHandler,IPointerExitHandler,IPointerDownHandler,IPointerUpHandler{
	    public SelectableGraphic[] graphicGroup;
		private Listener<AbstractCell> _onClick;
	    protected GameObject _owner;
		protected int _index=-1;

        protected object _data;
        /// <summary>
        /// Enabled, selected, rollover and pressed flags all live in this one object, so paintState
        /// can hand the whole state to each graphic in one call.
        /// </summary>
        protected ButtonModel _state=new ButtonModel();
        protected bool _dataValid=true;
        protected string _namePrefix = "Cell_";
		public event Listener<AbstractCell> onClick{
			add{_onClick+=value;}remove{_onClick-=value;}
		}
		public virtual int index{
			get{
				return _index;
			}
			set{
				_index=value;
				// Renames the GameObject to match, e.g. index 3 gives "Cell_3".
				name=_namePrefix+value;
			}
		}
		public virtual GameObject owner{
			get{
				return _owner;
			}
			set{
				_owner=value;
			}
		}
	    public virtual object data{
			get{
				return _data;
			}
			set{
				_data=value;
				this._dataValid=false;
				this.enabled=_data!=null;
				Repaint();
			}
		}
	    /// <summary>
	    /// Stored in the shared state rather than the base class flag, so the graphics receive it
	    /// whenever the state is painted.
	    /// </summary>
	    public override bool enabled
	    {
	        get
	        {
	            return _state.enabled;
	        }
	        set
	        {
	            if (_state.enabled != value)
	            {
	                _state.enabled = value;
	                Repaint();
	            }
	        }
	    }

	    public virtual bool selected{
			get{
				return this._state.selected;
			}
			set{
				if(this._state.selected!=value){
					this._state.selected=value;
					Repaint();
				}
			}
		}
		
		protected override void paint ()
		{
			// Data is redrawn only once after each data change, while the state is redrawn on
			// every paint.
			if(!_dataValid){
				_dataValid=true;
				paintData();
			}
			paintState();
		}
		protected virtual void paintData(){}
		protected virtual void paintState(){
		    foreach (SelectableGraphic graphic in graphicGroup)
            {
                graphic.PaintImmediately(_state);
            }
		}
		public override void Reset (){
			_data=null;
			_dataValid=false;
			_state.Reset();
			Repaint();
		}
		protected override void OnDestroy (){
			this.graphicGroup=null;
			this._data=null;
			this._state=null;
			if(_onClick!=null){
				System.Delegate.RemoveAll(_onClick,_onClick);
			}
			_onClick=null;
		}
		
		public void OnPointerEnter (PointerEventData eventData){
			if(enabled){
				_state.rollover=true;
				onPointerEnter(eventData);
				Repaint();
			}
			
		}
		
		public void OnPointerExit (PointerEventData eventData){
			if(enabled){
				_state.rollover=false;
				onPointerExit(eventData);
				Repaint();
			}
		}
		
		public void OnPointerDown (PointerEventData eventData){
			if(enabled){
				// Only a held left button marks the cell pressed; presses of other buttons still
				// reach the hook but change no visual state.
				if(Input.GetMouseButton(0)){
					_state.pressed=true;
					onPointerDown(eventData);
					Repaint();
			   }else onPointerDown(eventData);
			}
		}
		
		public void OnPointerUp (PointerEventData eventData){
			if(enabled){
				_state.pressed=false;
				onPointerUp(eventData);
				Repaint();
			}
		}
		
		public void OnPointerClick (PointerEventData eventData){
			if(enabled){
				// onClick fires only for the left button, but onPointerClick runs for any button.
				if(eventData.button==PointerEventData.InputButton.Left&&_onClick!=null){
					_onClick(this);
				}
		

				onPointerClick(eventData);
			}
		}
		
		protected virtual void onPointerEnter(PointerEventData eventData){}
		protected virtual void onPointerExit(PointerEventData eventData){}
		protected virtual void onPointerDown(PointerEventData eventData){}
		protected virtual void onPointerUp(PointerEventData eventData){}
		protected virtual void onPointerClick(PointerEventData eventData){}
	}
}
