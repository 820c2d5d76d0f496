/*
 * Subclasses ZedGraph.Legend without adding behaviour; the constructor only calls the base
 * constructor.
 */
using System.Security.Permissions;

namespace BranoRa
{
    public class BranoRaLegend : ZedGraph.Legend
    {
        public BranoRaLegend() : base()
        {
        }
    }
}
