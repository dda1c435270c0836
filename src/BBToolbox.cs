/*
 * Holds one shared alert menu and hands it out through an already completed task.
 */
using System.Threading.Tasks;
using Galnefen;

public class BBToolbox
{
    public static readonly BBToolbox I = new BBToolbox();

    public readonly AlertMenu alertMenu = new AlertMenu();

    public Task<AlertMenu> GetAlertMenu()
    {
        return Task.FromResult(alertMenu);
    }
}
