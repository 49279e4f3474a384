/*
 * Enumerates two roles, User and Assistant, with default values zero and one.
 */
namespace zalledor.AI
{
  public enum Role
  {
    User,
    Assistant
  }
}
