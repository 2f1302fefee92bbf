using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Tax.MultipleTaxes.Models;

/// <summary>
/// Represents a multiple tax rate list model (the rates grid)
/// </summary>
public record MultipleTaxRateListModel : BasePagedListModel<MultipleTaxRateModel>
{
}
