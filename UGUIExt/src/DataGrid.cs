/*
 * Shows an array of data objects as a grid of AbstractCell children and keeps a single or multiple
 * selection over them. Child cells found at Awake are reused, and the first becomes the template
 * for new ones. Setting datalist pads or trims the array, drops selections past its end and queues
 * a repaint. paint then gives each data item to the cell at the same index, creating cells as
 * needed and hiding or destroying the rest. Clicks and the selection properties all go through
 * setSelectedIndex and its single and multi variants. These update the cells' selected flags and
 * raise onSelectionChanged with the old and new index arrays and whether the change came from
 * code.
 */
using UnityEngine;
using System.Collections.Generic;
using Libs.Core;
using Libs.Managers;
using Libs.Utils;

namespace UGUIExt{
	[RequireComponent(typeof(UnityEngine.UI.GridLayoutGroup))]
	public class DataGrid:AbstractUI {
		
		public enum SelectionTypeEnum{
			None,Single,Multi
		}
		public enum SameSelectedTypeEnum{
			None,Reverse
		}
		/// <summary>
		/// With None, clicks and the index setters change nothing.
		/// </summary>
		public SelectionTypeEnum selectionType=SelectionTypeEnum.Single;
		/// <summary>
		/// When false, surplus cells beyond the data length are destroyed instead of hidden.
		/// </summary>
		public bool reserveCellInstance=true;
		public int minimumDataLength ;
		public int maximumDataLength ;
		/// <summary>
		/// Reverse makes choosing an already selected index deselect it, so clicks act as toggles.
		/// </summary>
		public SameSelectedTypeEnum sameSelectedType;
		/// <summary>
		/// Single mode only: raises onSelectionChanged with identical old and new arrays when the
		/// same index is chosen again.
		/// </summary>
		public bool fireOnSame=false;
		public bool resizeable=false;

		[HideInInspector]
		public string prefabPath;
		List<AbstractCell> _cellList=new List<AbstractCell>();
		private GameObject _prefab;
		private object[] _datalist;
		private List<int> _selectedIndexes=new List<int>();
		/// <summary>
		/// Arguments: the grid, the old indexes, the new indexes, and true when the change was made
		/// from code rather than by a click.
		/// </summary>
		private Listener<DataGrid,int[],int[],bool> _onSelectionChanged;

		public event Listener<DataGrid,int[],int[],bool> onSelectionChanged{
			add{_onSelectionChanged+=value;}
			remove{_onSelectionChanged-=value;}
		}

		protected override void Awake(){
			// Cells placed in the hierarchy become the first slots, and their order here sets
			// their indexes.
			this._cellList.AddRange(this.GetComponentsInChildren<AbstractCell>());
			if(_cellList.Count>0){
				_prefab=_cellList[0].gameObject;	
				for(int i=0;i<_cellList.Count;i++){
					AbstractCell cell=_cellList[i];
					cell.index =i;
					cell.owner=gameObject;
					cell.onClick+=__onCellClick;
				}
			}
		}

		void __onCellClick (AbstractCell cell)
		{
			// false marks this as a user change in the event.
			this.setSelectedIndex(cell.index,false);
		}
		
		public object[] datalist{
			set{
				_datalist=value;
				if(_datalist!=null){
					// A value of zero or less turns a limit off, and only one limit applies per
					// call. Example: minimum 5 with 3 items gives 5 entries whose last two are
					// null, so those cells are disabled; maximum 4 with 6 items keeps the first 4.
					if(minimumDataLength > 0&&_datalist.Length<minimumDataLength){
						System.Array.Resize(ref _datalist,minimumDataLength );
					}else if(maximumDataLength>0&&_datalist.Length>maximumDataLength){
						System.Array.Resize(ref _datalist,maximumDataLength );
					}
					// Drops stored indexes at or beyond the new length; the cells' selected flags
					// are refreshed when paint runs.
					_selectedIndexes.RemoveAll(index=>index>=_datalist.Length);
				}
				Repaint();
			}
			get{
				return _datalist;
			}
		}
		
		public T[] GetDataList<T>(){
			if(_datalist!=null){
				// Each entry is cast, so an item that is not a T makes the cast throw.
				T[] result=new T[_datalist.Length];
				for(int i=0;i<_datalist.Length;i++){
					result[i]=(T)_datalist[i];
				}
				return result;
			}
			return null;
		}
		
		public T[] GetSelectedItems<T>(){
			// Returns null, not an empty array, when nothing is selected; items come back in
			// selection order.
			if(_datalist!=null&&_selectedIndexes.Count>0){
				T[] result=new T[_selectedIndexes.Count];
				for(int i=0;i<_selectedIndexes.Count;i++){
					result[i]=(T)_datalist[_selectedIndexes[i]];
				}
				return result;
			}
			return null;
		}
		
		public int selectedIndex{
			get{
				if(_datalist==null || _selectedIndexes.Count==0|| selectionType==SelectionTypeEnum.None){
					return -1;
				}
				// In multi mode this is the most recently added index.
				int lastIndex=_selectedIndexes.Count-1;
				return _selectedIndexes[lastIndex];
			}
			set{
				// With no data the value becomes -1, which clears the selection.
				setSelectedIndex((_datalist==null||_datalist.Length==0)? -1 : value,true);
			}
		}
		public object selectedItem{
			get{
				int index=selectedIndex;
				if(index<0){
					return null;
				}
				return _datalist[index];
			}
			set{
				if(value==null||_datalist==null||_datalist.Length==0){
					setSelectedIndex(-1,true);
				}else{
					// Matched with Array.IndexOf, so the first equal item wins; an item not in the
					// list leaves the selection unchanged.
					int foundIndex=System.Array.IndexOf(_datalist,value);
					if(foundIndex>=0){
						setSelectedIndex(foundIndex,true);
					}
				}
			}
		}
		
		public int[] selectedIndexes
		{
			get { 
				if(_datalist==null){
					return new int[]{};
				}else{
					return this._selectedIndexes.ToArray();
				}
			}
			set{
				// Ignored outside multi mode.
				if(selectionType==SelectionTypeEnum.Multi){
					setSelectedIndexMulti((_datalist==null||_datalist.Length==0)? null : value,true);
				}
			}
		}
		
		public object[] selectedItems
		{
			get { 
				return GetSelectedItems<object>();
			}
			set{
				if(selectionType==SelectionTypeEnum.Multi){
					if(value==null||_datalist==null||_datalist.Length==0){
						setSelectedIndexMulti(null,true);
					}else{
						// Items not found in the data list are skipped.
						List<int> indexList=new List<int>();
						foreach(object data in value){
							int index=System.Array.IndexOf(_datalist,data);
							if(index>=0){
								indexList.Add(index);
							}
						}
						setSelectedIndexMulti(indexList.ToArray() ,true);
					}
				}
			}
		}
		
		private void setSelectedIndex(int newIndex,bool isProgrammatic)
		{
			if(selectionType==SelectionTypeEnum.Single){
				setSelectedIndexSingle(newIndex,isProgrammatic);
			}else if(selectionType==SelectionTypeEnum.Multi){
				// In multi mode one index is added, or removed when Reverse is set, rather than
				// replacing the set; a negative index clears everything.
				setSelectedIndexMulti(newIndex>=0?new int[]{newIndex}:null ,isProgrammatic);
			}
		}
		
		private void setSelectedIndexSingle (int newIndex ,bool isProgrammatic){
			// An index at or past the data length is ignored entirely.
			if(selectionType==SelectionTypeEnum.Single&&(_datalist==null||newIndex<_datalist.Length)){
				int oldIndex= _selectedIndexes.Count>0?_selectedIndexes[0]:-1;
				
				if(oldIndex!=newIndex){
					// A cell may not exist yet for an index, since cells are created in paint;
					// paint applies the flag later from _selectedIndexes.
					if(oldIndex>=0&&oldIndex<_cellList.Count){
						_cellList[oldIndex].selected=false;
					}
					_selectedIndexes.Clear();
					if(newIndex>=0){
						if(newIndex<_cellList.Count){
							_cellList[newIndex].selected=true;
						}
						_selectedIndexes.Add(newIndex);
					}
					if(_onSelectionChanged!=null){
						// Example: moving from 2 to 5 sends [2] and [5], clearing from 2 sends [2]
						// and [-1], and a first selection sends [-1] as the old index.
						_onSelectionChanged(this ,new int[]{oldIndex},new int[]{newIndex},isProgrammatic);
					}
				}else if(oldIndex>=0 && newIndex>=0){
					if(sameSelectedType==SameSelectedTypeEnum.Reverse){
						if(oldIndex<_cellList.Count){
							_cellList[oldIndex].selected=false;
						}
						_selectedIndexes.Clear();
						if(_onSelectionChanged!=null){
							_onSelectionChanged(this,new int[]{oldIndex} ,_selectedIndexes.ToArray(),isProgrammatic);
						}
					}else if(_onSelectionChanged!=null&&fireOnSame){
						int[] arr=new int[]{newIndex};
						_onSelectionChanged(this ,arr,arr,isProgrammatic);
					}
				}
			}
		}
		
		private void setSelectedIndexMulti (int[] newIndexes, bool isProgrammatic){
			if(selectionType!=SelectionTypeEnum.Multi) return ;
				
			// A null list clears the whole selection, and the event fires only if something had
			// been selected.
			if(newIndexes==null){
				if(_selectedIndexes.Count>0){
					int[] oldIndexes=null;
					if(_onSelectionChanged!=null){
						// The snapshot is taken only when a listener exists, because only the
						// event uses it.
						oldIndexes=_selectedIndexes.ToArray() ;
					}
		
					foreach(int index in _selectedIndexes){
						if(index<_cellList.Count){
							_cellList[index].selected=false;
						}
					}
					_selectedIndexes.Clear();
					if(_onSelectionChanged!=null){
						_onSelectionChanged(this,oldIndexes,_selectedIndexes.ToArray(),isProgrammatic);
					}
				}
			}else{
				bool hasChanged=false;
				int[] oldIndexes=null;
				if(_onSelectionChanged!=null){
					oldIndexes=_selectedIndexes.ToArray() ;
				}
				// Example with 1 selected: [1,4] under Reverse gives old [1] and new [4]; without
				// Reverse, 1 stays selected and the new set is [1,4].
				for(int i=0;i<newIndexes.Length;i++){
					int index=newIndexes[i];
					if(_selectedIndexes.Contains(index)){
						if(sameSelectedType==SameSelectedTypeEnum.Reverse){
							if(index<_cellList.Count){
								_cellList[index].selected=false;
							}
							_selectedIndexes.Remove(index);
							hasChanged=true;
						}
					}else if(_datalist!=null&&index<_datalist.Length){
						if(index<_cellList.Count){
							_cellList[index].selected=true;
						}
						_selectedIndexes.Add(index);
						hasChanged=true;
					}
				}
				
				if(hasChanged&&_onSelectionChanged!=null){
					_onSelectionChanged(this,oldIndexes,_selectedIndexes.ToArray(),isProgrammatic);
				}
			}
			
		}
		
		protected override void paint (){
			// At most one cell is created per step, so a new cell lands at _cellList[i] and its
			// index matches its slot.
			for(int i=0;i<(_datalist==null?0:_datalist.Length);i++){
				AbstractCell cell=null;
				if(i>=_cellList.Count){
					cell =createCell();
					cell.index = i;
					cell.owner=gameObject;
					cell.onClick+=__onCellClick;
				}else{
					cell=_cellList[i];
				}
				cell.data = _datalist[i];
				// Reapplies the selection, including to cells created after their index was
				// selected.
				cell.selected=_selectedIndexes.Contains (cell.index);
				GameObjectUtils.AddChild(cell.gameObject,gameObject);
				cell.gameObject.SetActive(true);
			}
			
			// The loop moves forward only when cells are kept. Otherwise it shrinks the list from
			// the end until the count equals the data length. The template cell is always kept.
			for(int i=_datalist==null?0: _datalist.Length;i<_cellList.Count;){
				if(reserveCellInstance||_cellList[i].gameObject==_prefab){
					_cellList[i].gameObject.SetActive(false);
					i++;
				}else{
					int lastIndex=_cellList.Count-1;
					GameObject.Destroy(_cellList[lastIndex].gameObject);
					_cellList.RemoveAt(lastIndex);
				}
			}
			
			// Recomputes the grid's preferred size and resizes this RectTransform to fit the
			// cells.
			if(resizeable){
				UnityEngine.UI.GridLayoutGroup g=gameObject.GetComponent<UnityEngine.UI.GridLayoutGroup>();
				g.CalculateLayoutInputHorizontal();
				g.CalculateLayoutInputVertical();
				this.size=new Vector2(g.preferredWidth,g.preferredHeight);
			}
		}
		
		private AbstractCell createCell (){
			GameObject cell=null;
			if(!string.IsNullOrEmpty(prefabPath)){
				// prefabPath takes precedence over the template.
				cell= AssetBundleManager.InstantiateGameObject(prefabPath);
			}else if(_prefab!=null){
				cell= Instantiate<GameObject>(_prefab);
			}

			if(cell!=null){
				RectTransform rect= cell.GetComponent<RectTransform>();
				// false keeps the cell's local layout values instead of its world position.
				rect.SetParent(transform,false);
				rect.SetSiblingIndex(transform.childCount-1);
				AbstractCell abstractCell=cell.GetComponent<AbstractCell>();
				_cellList.Add(abstractCell);
				return abstractCell;
			}
			return null;
		}
		
		/// <summary>
		/// Hides but keeps every cell; datalist must be set again before any are shown.
		/// </summary>
		public override void Reset (){
			_datalist=null;
			_selectedIndexes.Clear();
			foreach(AbstractCell cell in _cellList){	
				cell.Reset();
				// Painted now because an inactive GameObject gets no Update, so a deferred repaint
				// would wait until the cell is shown again.
				cell.PaintImmediately();
				cell.gameObject.SetActive(false);
			}
		}
	    protected override void OnDestroy()
	    {
	        _datalist = null;
	        _cellList = null;
	        _prefab = null;
	        _selectedIndexes = null;
			if(_onSelectionChanged!=null){
				System.Delegate.RemoveAll(_onSelectionChanged,_onSelectionChanged);
			}
			_onSelectionChanged=null;
	    }
	}
}
