// Stand-in for SukiUI's toast manager (not served here): only the constructor is used.
namespace SukiUI.Toasts { public class ToastManager { public ToastManager() { } } }
