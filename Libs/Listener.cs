/*
 * Delegates for void callbacks of one to five typed arguments; ThreadTimer raises onTicker as
 * Listener<ThreadTimer>, passing itself.
 */
namespace Libs.Core
{
	public delegate void Listener<T1>(T1 arg1);
	public delegate void Listener<T1, T2>(T1 arg1, T2 arg2);
	public delegate void Listener<T1, T2, T3>(T1 arg1, T2 arg2, T3 arg3);
	public delegate void Listener<T1, T2, T3, T4>(T1 arg1, T2 arg2, T3 arg3, T4 arg4);
	public delegate void Listener<T1, T2, T3, T4, T5>(T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5);
}
