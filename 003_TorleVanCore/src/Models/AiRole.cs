/*
 * Two roles, User and Assistant, naming which side of an AI exchange something comes from.
 */
namespace TorleVan.Core.Models;

public enum AiRole
{
    User,
    Assistant
}
