/*
 * Registers a schedule entry, and unregisters a schedule by its string id.
 */
namespace DalraDex.Mcp.WorkingAgent;

public interface IScheduleRegistrar
{
    void Register(AgentScheduleEntry schedule);

    void Unregister(string scheduleId);
}
