/*
 * Contract for pages that rebuild their contents whenever Refresh is called.
 */
namespace Calrivik.Cps.App;

public interface IPage
{
    void Refresh();
}
