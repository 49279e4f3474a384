/*
 * Maps a user to a chat id, with CreatedOn and LastUserPromptOn defaulting to the UTC time of
 * construction. GetUserToAiChatByChatId returns the single row for a chat id, or null.
 */
using System;
using NHibernate;

namespace ValdeRo.Model.NH
{
    public class UserToAiChat
    {
        public virtual int Identity { get; set; }
        
        public virtual Guid UserId { get; set; }
        
        public virtual Guid ChatId { get; set; }
        
        public virtual DateTime CreatedOn { get; set; } = DateTime.UtcNow;
        
        public virtual DateTime LastUserPromptOn { get; set; } = DateTime.UtcNow;

        public static UserToAiChat GetUserToAiChatByChatId(Guid chatId, ISession session)
        {
            return session.QueryOver<UserToAiChat>()
                .Where(x => x.ChatId == chatId)
                .SingleOrDefault();
        }
    }
}
