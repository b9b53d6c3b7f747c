/*
 * Wraps a jurisdiction name that ToString returns for display.
 */
namespace Telbeno.Lmo.Preferences
{
    public class Jurisdiction
    {
        readonly string name;
        public Jurisdiction(string name) => this.name = name;
        public override string ToString() => name;
    }
}
