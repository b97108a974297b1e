/*
 * Add-in contract: report availability and process each delivered Message.
 */
using Newtonsoft.Json.Linq;

namespace ElroZo.Api
{
    public interface IAddin
    {
        bool IsAvailable { get; }

        void Process( Message message );
    }
}
