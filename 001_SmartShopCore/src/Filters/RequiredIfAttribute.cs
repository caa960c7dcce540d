/*
 * Validation attribute that makes a member required only when another property of the same object
 * holds a given value; otherwise any value passes. When the member is required, the check is
 * delegated to RequiredAttribute, and a failure uses this attribute's error message with the
 * member's display name.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace SmartShop.Core.Filters
{
    public class RequiredIfAttribute : ValidationAttribute
    {
        private String PropertyName { get; set; }
        private Object DesiredValue { get; set; }

        public RequiredIfAttribute(String propertyName, Object desiredvalue)
        {
            this.PropertyName = propertyName;
            this.DesiredValue = desiredvalue;
        }

        protected override ValidationResult IsValid(Object value, ValidationContext context)
        {
            Object instance = context.ObjectInstance;
            Type type = instance.GetType();
            Object proprtyvalue = type.GetProperty(PropertyName).GetValue(instance, null);

            // Values are compared as ToString text, so a desired true matches a property holding
            // true ("True"). A missing property name or a null property value throws
            // NullReferenceException.
            if (proprtyvalue.ToString() == DesiredValue.ToString())
                return new RequiredAttribute().IsValid(value)
                    ? ValidationResult.Success
                    : new ValidationResult(FormatErrorMessage(context.DisplayName));

            return ValidationResult.Success;
        }
    }
}
