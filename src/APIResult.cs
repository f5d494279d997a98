/*
 * Declares a public class that has no members or behavior.
 */
namespace ZalsaTix {
    public class APIResult {

    }
}
