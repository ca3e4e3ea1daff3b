/*
 * Declares an empty public class in the Model namespace, with no members.
 */
namespace Model
{
    public class ModelPlaceholder
    {
    }
}
