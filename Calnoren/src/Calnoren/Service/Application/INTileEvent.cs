/*
 * Declares the "nTile" tracked event, whose only property, Notes, is mapped to the key "notes"
 * through PropertyMetadata.
 */
using Foundation.Common.Data.Declarative;
using Foundation.Common.Tracking.Declarative;
using Foundation.Common.Tracking;

namespace Calnoren.Service.Application
{
    [EventMetadata("nTile")]
    public interface INTileEvent :
        IMetaEvent<INTileEvent>
    {
        [PropertyMetadata("notes")]
        string Notes { get; set; }
    }
}
