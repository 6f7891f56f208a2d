// Namespaces that files name in `using` lines only; nothing is declared in them.
namespace Utility { }
namespace Utility.Forms { }
namespace SpendControl.Ports { }
namespace IOPort { }
namespace ParentModule { }
namespace ParentModule.Native { }
namespace BasicFunc { }
namespace CommuIO { }
