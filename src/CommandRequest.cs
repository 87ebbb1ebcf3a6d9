/*
 * Pairs a command type with a Root payload.
 */
namespace JalroLor
{
    public class CommandRequest
    {
        public CommandType type { get; set; }
        public Root payload { get; set; }
    }
}
