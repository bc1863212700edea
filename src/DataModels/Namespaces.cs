// Namespaces the migrators import that hold no type of this model.
namespace Telrovik.CommonInfo { }
namespace Telrovik.Tools.Linq { }
namespace Telrovik.DataAccessLayer.Nummernkreis { }
namespace Telrovik.DataMigrationLayer.CheckErrors { }
namespace Telrovik.DataModels.Staffs { }
namespace Telrovik.DataModels.Management { }
namespace Telrovik.DataModels.Controlling.Bilanz.Zeitpunktrechnung { }
namespace Telrovik.DataModels.Controlling.PlanungsAbstimmung.Personalplanung { }
namespace Telrovik.DataModels.Controlling.PlanungsAbstimmung.DurchfuehrungPlanung { }
