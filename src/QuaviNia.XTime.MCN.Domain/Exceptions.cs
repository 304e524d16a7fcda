/*
 * Defines BusinessException types, each with a fixed MCN error code and a message built from the
 * name passed in. For example, DataNotExistsErrorException("id") gives code MCN:DataNotExists with
 * "id does not exist."
 */
using Volo.Abp;

namespace QuaviNia.XTime.MCN.Exceptions
{
    /// <summary>
    /// The managers pass nameof of the id parameter they looked up, so the message names the
    /// parameter, such as planId.
    /// </summary>
    public class DataNotExistsErrorException(string name) : BusinessException("MCN:DataNotExists", $"{name} does not exist.");

    public class ParameterValueErrorException(string name) : BusinessException("MCN:ParameterValueError", $"{name} has a wrong value.");

    public class VerificationCodeErrorException(string name) : BusinessException("MCN:VerificationCodeError", $"{name} is not the verification code sent.");

    public class UserAlreadyRegisterErrorException(string name) : BusinessException("MCN:UserAlreadyRegister", $"{name} is already registered.");

    public class StudentAlreadyHaveTeacherErrorException(string name) : BusinessException("MCN:StudentAlreadyHaveTeacher", $"{name}: the student already has a teacher.");

    public class PermissionExceededErrorException(string name) : BusinessException("MCN:PermissionExceeded", $"{name}: permission exceeded.");

    public class InUseErrorException(string name) : BusinessException("MCN:InUse", $"{name} is in use.");

    public class StatusErrorException(string name) : BusinessException("MCN:StatusError", $"{name} does not allow this.");
}
