/*
 * Answers user questions from the cached GlobalVars.GlobalListEmployee. It maps employees to
 * SystemUser models, checks a username and password by passing the employee with that exact Name
 * to UserProvider, and reads an email method from settings by reflection.
 */
using VelvaTo.XD.BaseObjects;
using System.Collections.Generic;
using System.Linq;
using XDPeople.Utils;
using VelvaTo.Core.Models;
using VelvaTo.Core.Enums;
using System;
using XDPeople.Framework;
using XDPeople.Entities;
using XDPeople.Data;

namespace VelvaTo.XD.Controllers.Sage
{
    public class UserController : SmartAppObject
    {
        public EmailConfiguration GetUserEmailConfiguration(List<SystemUser> systemUsers, string systemUserGUID)
        {
            return null;
        }

        public List<SystemUser> GetSystemUsers()
        {
            var itemsMapping = SmartApp.SageControllers.RepositoriesMappingProfile.Configuration.CreateMapper();
            return itemsMapping.Map<IEnumerable<SystemUser>>(GlobalVars.GlobalListEmployee).ToList();
        }

        public bool VerifyUserPassword(string username, string password)
        {
            // Takes the first employee whose Name equals the username exactly, comparing
            // case-sensitively. No match returns false without calling the provider.
            var systemUser = GlobalVars.GlobalListEmployee.FirstOrDefault(fod => fod.Name == username);
            if(systemUser == null)
            {
                return false;
            }
    
            return new UserProvider().ValidateUserCredentials(systemUser, password);
        }

        Core.Enums.Enums.EmailMethod GetEmailMethod(EmailSettings emailSettings)
        {
            // Looks up a public property named Method by reflection. If the property is missing or
            // null, or its text is neither an EmailMethod member name nor a number,
            // SMTP_WITHOUT_USERNAME is returned.
            var method = emailSettings.GetType().GetProperty("Method");

            if (method != null)
            {
                var methodValue = method.GetValue(emailSettings);
                if (methodValue != null && Enum.TryParse(methodValue.ToString(), out Core.Enums.Enums.EmailMethod methodResult))
                {
                    return methodResult;
                }
            }

            return Core.Enums.Enums.EmailMethod.SMTP_WITHOUT_USERNAME;
        }
    }

}
