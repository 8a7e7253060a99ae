/*
 * Refit client: GET /tanks with the ship IMO as a query value returns tank states, and POST
 * /stowage-plan sends a stability request as the body.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using LanriLor.Models.Dto;
using Refit;

namespace LanriLor.Clients;

public interface ILocoClientApi
{
    [Get("/tanks")]
    Task<List<TankStateDto>> GetTanksStateAsync([Query] string shipImo);

    [Post("/stowage-plan")]
    Task ImportStowagePlan([Body] StabilityRequestDto requestDto);
}
