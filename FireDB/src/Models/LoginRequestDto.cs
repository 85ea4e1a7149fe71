/*
 * Carries the username and pass sent for a login request.
 */
namespace FireDB.Models
{
    public sealed class LoginRequestDto
    {
        public string username { get; set; } = "";
        public string pass { get; set; } = "";
    }
}
