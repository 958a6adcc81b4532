/*
 * Declares a model type with no members of its own.
 */
namespace ClassModels
{
    public class EmptyModel
    {
    }
}
