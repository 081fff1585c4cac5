namespace UnityEngine { internal class __NsMarker { } }
namespace UnityEngine.UI { internal class __NsMarker { } }
namespace UnityEngine.EventSystems { internal class __NsMarker { } }
namespace UnityEngine.Events { internal class __NsMarker { } }
namespace TMPro { internal class __NsMarker { } }
