// Namespaces that files import but that hold no types; declared empty so those usings resolve.
namespace DalriDor.Sections { }
namespace DalriDor.Tiles.HubSections { }
namespace DalriDor.GameResources { }
namespace DalriDor.Controls { }
namespace DalriDor.Collections { }
namespace BraviNor.Collections { }
namespace BraviNor.Communication { }
