/*
 * Fetches tank states from a local HTTP API, using the port and ship value stored in the
 * document's key-value pairs, and saves the serialized list back into the document.
 */
using System.Threading.Tasks;
using LanriLor.Clients;
using LanriLor.Models.Dto;
using LanriLor.Utilities;
using Rhino;
using Rhino.Commands;

namespace LanriLor.Commands.Loco3
{
    public class SaveTanksState : Command
    {
        public SaveTanksState()
        {
            // Each construction overwrites the static Instance, so it refers to the most recently
            // created command.
            Instance = this;
        }

        public static SaveTanksState Instance { get; private set; }

        // --- Command name (language independent) ---
        public override string EnglishName
            => "br_SaveTankStates";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            string port = DocumentUtils.GetDocumentKeyValue(doc, "Loco3_Port");
            string shipImo = DocumentUtils.GetDocumentKeyValue(doc, "Ship_Type");
            string baseUrl = $"http://localhost:{port}";

            // RunCommand is synchronous, so the async call runs on a thread-pool thread and the
            // command blocks until it finishes.
            var (success, tankStateList) = Task.Run(async () =>
            {
                var client = ApiClientFactory.GetRefitClient<ILocoClientApi>(baseUrl);
                return await ApiSafeCall.RunAsync(() => client.GetTanksStateAsync(shipImo), "GetListTanks");
            }).GetAwaiter().GetResult();

            // A null list counts as failure even when the call succeeded, and the previously saved
            // value is left untouched.
            if (!success || tankStateList == null)
            {
                Logger.Error("Fetch failed or returned no data.");
                return Result.Failure ;
            }

            DocumentUtils.SetPairKeyValue(doc, "Loco3_Tankstates", ObjectMapper.Serialize(tankStateList));
            Logger.Info($"Saved {tankStateList.Count} tanks to current document!");

            return Result.Success;
        }
    }
}
