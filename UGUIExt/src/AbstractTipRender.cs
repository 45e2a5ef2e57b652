/*
 * Base tip component; Open and Close do nothing unless overridden.
 */
using UnityEngine;

namespace UGUIExt
{
	
	public class AbstractTipRender : MonoBehaviour
	{
	    public virtual void Open(GameObject go, object data){}
		public virtual void Close(){}
	}
}
