using System;
using System.Runtime.InteropServices;

namespace MicrosoftStoreAPI;

/// <summary>
/// 用窗口句柄初始化对象的 COM 接口：桌面程序用它把商店对话框绑定到宿主窗口。
/// </summary>
[ComImport]
[Guid("3E68D4BD-7135-4D10-8018-9FB6D9F33FA1")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IInitializeWithWindow
{
	/// <summary>
	/// 设置所有者窗口
	/// </summary>
	/// <param name="hwnd">窗口句柄</param>
	void Initialize(IntPtr hwnd);
}
