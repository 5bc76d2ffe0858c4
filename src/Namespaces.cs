// Host namespaces that the files import and use nothing from.
namespace BOS { }
namespace BOSComon { }
namespace BOSB { }
namespace WebSecurity { }
