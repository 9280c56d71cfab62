/*
 * Copies the success flag, error code and error message from a source response DTO onto the
 * target, and returns the target so the call can be chained.
 */
namespace quaritor.Neptune
{
    public static class ResponseDTOExtensions
    {
        public static T PropagateErrorFrom<T>(this T responseDto, IResponseDTO sourceDto) where T : IResponseDTO
        {
            responseDto.Success = sourceDto.Success;
            responseDto.ErrorCode = sourceDto.ErrorCode;
            responseDto.ErrorMessage = sourceDto.ErrorMessage;
            return responseDto;
        }
    }
}
