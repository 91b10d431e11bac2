/*
 * Exposes Modbus reads and writes over HTTP. Each GET action binds its query string to a request
 * object, and each POST action binds its JSON body. All of them pass the fields to the injected
 * ModbusService and turn its result into a response. Every action first rejects invalid model
 * state with 400. A shared static counter in GlobalVariables limits how many requests succeed
 * while Activation_Status is false, and reads and writes check it at different points and with
 * different bounds. An ApplicationException's message is returned to the caller with 500, while
 * any other exception's text goes only to the log.
 */
using Modbus_API.Services.ModbusCoreFunctions;
using Modbus_API.Services.ModbusFunctionsServer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;

namespace Modbus_API.Controllers
{
    /// <summary>
    /// Every action requires the BasicAuthentication scheme.
    /// </summary>
    [ApiController]
    [Route("[controller]")]
    [Authorize(AuthenticationSchemes = "BasicAuthentication")]
    public class ModbusController : ControllerBase
    {
        /// <summary>
        /// Injected service that does the actual Modbus traffic; every action delegates to it and
        /// only shapes the HTTP response.
        /// </summary>
        private readonly ModbusService _modbusService;

        /// <summary>
        /// Both dependencies come from dependency injection; the logger is not kept on the instance
        /// but published through the static GlobalVariables, and every action logs through that
        /// static.
        /// </summary>
        public ModbusController(ModbusService modbusService, ILogger<ModbusController> logger)
        {
            _modbusService = modbusService;

              
            // Overwritten on every construction, and ASP.NET Core builds a controller per request
            // by default, so this static holds the logger from the latest construction.
            GlobalVariables._logger = logger;
            // Because it runs in the constructor, this warning is written once per controller
            // instance, not once at application start.
            GlobalVariables._logger.LogWarning("Modbus API service started");
        }

        /// <summary>
        /// GET Modbus/ReadHoldingRegisters, since [controller] resolves to the class name without
        /// the Controller suffix; the response carries the service's ushort array.
        /// </summary>
        [HttpGet("ReadHoldingRegisters")]
        public async Task<IActionResult> ReadHoldingRegisters([FromQuery] ReadHoldingRegistersRequest request)
        {
            // Returns 400 with the validation errors when the bound query values fail their
            // data-annotation checks, before any device is contacted.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            try
            {
                // The device is read before the licence check below, so a request that the limit
                // then refuses still performs the Modbus read.
                var data = await _modbusService.ReadHoldingRegistersAsync(
                      request.IpAddress,
                      request.Port,
                      request.SlaveId,
                      request.StartAddress,
                      request.NumberOfPoints);


                // In unlicensed mode every read that got this far bumps the one static counter
                // that all read and write actions of this controller increment.
                if (!GlobalVariables.Activation_Status)
                {
                    GlobalVariables.unlicensedRequetCount += 1;
                    // Counter values 1 through 10 pass; the 11th counted request, and every one
                    // after it, gets 500 instead of the data.
                    if (GlobalVariables.unlicensedRequetCount is > 10)
                    { 
                        data = new ushort[2];
                        GlobalVariables._logger.LogError("unlicensed version maximum 10 requests");
                        return StatusCode(500, new { error = "unlicensed version maximum 10 requests" });
                    }
                }
                // Serializes the array as a JSON array with status 200.
                return Ok(data);
            }
            catch (ApplicationException e) 
            
            {
                // Logs the inner exception's message, while the caller receives the outer
                // exception's message.
                GlobalVariables._logger.LogError("Modbus Service Error.  " + e.InnerException.Message);
                return StatusCode(500, new { error = e.Message });
            }
            
            catch (Exception ex)
            {
                // Any other exception gets a fixed, generic reply; its own message goes only to
                // the log.
                GlobalVariables._logger.LogError("An unexpected error occurred.  " + ex.Message);
                return StatusCode(500, new { error = "An unexpected error occurred." });
            }
        }

        /// <summary>
        /// Sets a client-only Cache-Control max-age of one second, so a browser may reuse a
        /// response for repeated polls within that second.
        /// </summary>
        [HttpGet("ReadFloatHoldingRegisters")]
        [ResponseCache(Duration = 1, Location = ResponseCacheLocation.Client)]
        public async Task<IActionResult> ReadFloatHoldingRegisters([FromQuery] ReadFloatHoldingRegistersRequest request)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            try
            {
                // FloatReversed is forwarded unchanged; whatever ordering it selects is applied
                // inside the service.
                var data = await _modbusService.ReadHoldingRegistersFloatAsync(
                      request.IpAddress,
                      request.Port,
                      request.SlaveId,
                      request.StartAddress,
                      request.NumberOfPoints,
                      request.FloatReversed);


                // Same licence gate as the other reads: from the 11th counted request on, the
                // reply is 500.
                if (!GlobalVariables.Activation_Status)
                {
                    GlobalVariables.unlicensedRequetCount += 1;
                    if (GlobalVariables.unlicensedRequetCount is > 10)
                    {
                        data = new float[2];
                        GlobalVariables._logger.LogError("unlicensed version maximum 10 requests");
                        return StatusCode(500, new { error = "unlicensed version maximum 10 requests" });
                    }
                }
                return Ok(data);
            }
            catch (ApplicationException e)
            {
                GlobalVariables._logger.LogError("Modbus Service Error.  " + e.InnerException.Message);
                return StatusCode(500, new { error = e.Message });
            }
            catch (Exception ex)
            {
                GlobalVariables._logger.LogError("An unexpected error occurred.  " + ex.Message);
                return StatusCode(500, new { error = "An unexpected error occurred." });
            }
        }

        /// <summary>
        /// The route text is ReadDoublHoldingRegisters as written, so clients must use that
        /// spelling, which differs from the method name.
        /// </summary>
        [HttpGet("ReadDoublHoldingRegisters")]
        [ResponseCache(Duration = 1, Location = ResponseCacheLocation.Client)]
        public async Task<IActionResult> ReadDoubleHoldingRegisters([FromQuery] ReadDoubleHoldingRegistersRequest request)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            try
            {
                // DoubletReversed is the request property name as declared and is forwarded as the
                // ordering switch.
                var data = await _modbusService.ReadHoldingRegistersDoubleAsync(
                      request.IpAddress,
                      request.Port,
                      request.SlaveId,
                      request.StartAddress,
                      request.NumberOfPoints,
                      request.DoubletReversed);


                // Shares the counter with every other action, so reads of different types together
                // use up the same allowance.
                if (!GlobalVariables.Activation_Status)
                {
                    GlobalVariables.unlicensedRequetCount += 1;
                    if (GlobalVariables.unlicensedRequetCount is > 10)
                    {
                        data = new double[2];
                        GlobalVariables._logger.LogError("unlicensed version maximum 10 requests");
                        return StatusCode(500, new { error = "unlicensed version maximum 10 requests" });
                    }
                }
                return Ok(data);
            }
            catch (ApplicationException e)
            {
                GlobalVariables._logger.LogError("Modbus Service Error.  " + e.InnerException.Message);
                return StatusCode(500, new { error = e.Message });
            }
            catch (Exception ex)
            {
                GlobalVariables._logger.LogError("An unexpected error occurred.  " + ex.Message);
                return StatusCode(500, new { error = "An unexpected error occurred." });
            }
        }

        /// <summary>
        /// GET route for 64-bit integer reads; validation, licence gate and error mapping match the
        /// other reads.
        /// </summary>
        [HttpGet("ReadLongHoldingRegisters")]
        [ResponseCache(Duration = 1, Location = ResponseCacheLocation.Client)]
        public async Task<IActionResult> ReadLongHoldingRegisters([FromQuery] ReadLongHoldingRegistersRequest request)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            try
            {
                // LongReversed is forwarded to the service.
                var data = await _modbusService.ReadHoldingRegistersLongAsync(
                      request.IpAddress,
                      request.Port,
                      request.SlaveId,
                      request.StartAddress,
                      request.NumberOfPoints,
                      request.LongReversed);


                // Counted only after the read returns; a read that throws jumps to a catch block
                // and is never counted.
                if (!GlobalVariables.Activation_Status)
                {
                    GlobalVariables.unlicensedRequetCount += 1;
                    if (GlobalVariables.unlicensedRequetCount is > 10)
                    {
                        data = new long[2];
                        GlobalVariables._logger.LogError("unlicensed version maximum 10 requests");
                        return StatusCode(500, new { error = "unlicensed version maximum 10 requests" });
                    }
                }
                return Ok(data);
            }
            catch (ApplicationException e)
            {
                GlobalVariables._logger.LogError("Modbus Service Error.  " + e.InnerException.Message);
                return StatusCode(500, new { error = e.Message });
            }
            catch (Exception ex)
            {
                GlobalVariables._logger.LogError("An unexpected error occurred.  " + ex.Message);
                return StatusCode(500, new { error = "An unexpected error occurred." });
            }
        }

        /// <summary>
        /// Reads discrete inputs and returns them as a bool array; the flow matches the register
        /// reads.
        /// </summary>
        [HttpGet("ReadInputs")]
        [ResponseCache(Duration = 1, Location = ResponseCacheLocation.Client)]
        public async Task<IActionResult> ReadInputs([FromQuery] ReadInputsRequest request)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            try
            {
                var data = await _modbusService.ReadDigitalInputsAsync(
                      request.IpAddress,
                      request.Port,
                      request.SlaveId,
                      request.StartAddress,
                      request.NumberOfPoints);

                // Same gate as the other reads, counted after the device call.
                if (!GlobalVariables.Activation_Status)
                {
                    GlobalVariables.unlicensedRequetCount += 1;
                    if (GlobalVariables.unlicensedRequetCount is > 10)
                    {
                        data = new bool[2];
                        GlobalVariables._logger.LogError("unlicensed version maximum 10 requests");
                        return StatusCode(500, new { error = "unlicensed version maximum 10 requests" });
                    }
                }
                return Ok(data);
            }
            catch (ApplicationException e)
            {
                GlobalVariables._logger.LogError("Modbus Service Error.  " + e.InnerException.Message);
                return StatusCode(500, new { error = e.Message });
            }
            catch (Exception ex)
            {
                GlobalVariables._logger.LogError("An unexpected error occurred.  " + ex.Message);
                return StatusCode(500, new { error = "An unexpected error occurred." });
            }
        }

        /// <summary>
        /// Reads coils as a bool array; identical to ReadInputs apart from the service method
        /// called.
        /// </summary>
        [HttpGet("ReadCoils")]
        [ResponseCache(Duration = 1, Location = ResponseCacheLocation.Client)]
        public async Task<IActionResult> ReadCoils([FromQuery] ReadCoilsRequest request)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            try
            {
                var data = await _modbusService.ReadCoilAsync(
                      request.IpAddress,
                      request.Port,
                      request.SlaveId,
                      request.StartAddress,
                      request.NumberOfPoints);

                // The request that takes the shared counter to 11 or above is refused here, as in
                // the other reads.
                if (!GlobalVariables.Activation_Status)
                {
                    GlobalVariables.unlicensedRequetCount += 1;
                    if (GlobalVariables.unlicensedRequetCount is > 10)
                    {
                        data = new bool[2];
                        GlobalVariables._logger.LogError("unlicensed version maximum 10 requests");
                        return StatusCode(500, new { error = "unlicensed version maximum 10 requests" });
                    }

                }
                return Ok(data);
            }
            catch (ApplicationException e)
            {
                GlobalVariables._logger.LogError("Modbus Service Error.  " + e.InnerException.Message);
                return StatusCode(500, new { error = e.Message });
            }            
            catch (Exception ex)
            {
                GlobalVariables._logger.LogError("An unexpected error occurred.  " + ex.Message);
                return StatusCode(500, new { error = "An unexpected error occurred." });
            }
        }


        /// <summary>
        /// POST with a JSON body; on success it returns a confirmation message, not data.
        /// </summary>
        [HttpPost("WriteHoldingRegisters")]
        public async Task<IActionResult> WriteHoldingRegisters([FromBody] WriteHoldingRegistersRequest request)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            try
            {
                // Unlike the reads, the licence check runs before the device is touched, so a
                // refused write never reaches the Modbus service.
                if (!GlobalVariables.Activation_Status)
                {
                    GlobalVariables.unlicensedRequetCount += 1;
                    // Compared with < 10 after incrementing, so only counter values 1 to 9 write.
                    // The request that makes it 10 is refused, whereas a read at 10 still
                    // succeeds.
                    if (GlobalVariables.unlicensedRequetCount < 10)
                    {
                        // Same call as the licensed branch below; the two branches differ only in
                        // being counted.
                        var isSuccess = await _modbusService.WriteHoldingRegistersAsync(
                        request.IpAddress,
                        request.Values,
                        request.Port,
                        request.SlaveId,
                        request.StartAddress);

                        // A false return from the service, with no exception, becomes a 500 with a
                        // fixed message and no log entry.
                        if (!isSuccess)
                        {
                            return StatusCode(500, new { error = "Failed to write holding registers." });
                        }
                    }
                    else
                    {
                        // Reached on every unlicensed write once the counter reaches 10; the
                        // counter keeps rising on each refused attempt.
                        GlobalVariables._logger.LogError("unlicensed version maximum 10 requests");
                        return StatusCode(500, new { error = "unlicensed version maximum 10 requests" });
                    }
                }
                else
                {
                    // Licensed path: no counter update and no limit.
                    var isSuccess = await _modbusService.WriteHoldingRegistersAsync(
                        request.IpAddress,
                        request.Values,
                        request.Port,
                        request.SlaveId,
                        request.StartAddress);

                    if (!isSuccess)
                    {
                        return StatusCode(500, new { error = "Failed to write holding registers." });
                    }
                }
            }
            catch (ApplicationException e)
            {
                // Same mapping as the reads: the caller sees the ApplicationException's message,
                // and the log gets its inner message.
                GlobalVariables._logger.LogError("Modbus Service Error.  " + e.InnerException.Message);
                return StatusCode(500, new { error = e.Message });
            }

            catch (Exception ex)
            {
                GlobalVariables._logger.LogError("An unexpected error occurred.  " + ex.Message);
                return StatusCode(500, new { error = "An unexpected error occurred." });
            }
            // Reached only when no branch returned early, which means the service reported
            // success.
            return Ok(new { message = "Holding registers written successfully." });
        }

        /// <summary>
        /// Float writes; FloatReversed is forwarded along with the values.
        /// </summary>
        [HttpPost("WriteFloatHoldingRegisters")]
        public async Task<IActionResult> WriteFloatHoldingRegisters([FromBody] WriteFloatHoldingRegistersRequest request)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            try
            {
                // The gate runs before the write, as in WriteHoldingRegisters, and the request
                // that makes the counter 10 is refused.
                if (!GlobalVariables.Activation_Status)
                {
                    GlobalVariables.unlicensedRequetCount += 1;
                    if (GlobalVariables.unlicensedRequetCount < 10)
                    {
                        var isSuccess = await _modbusService.WriteHoldingRegistersFloatAsync(
                        request.IpAddress,
                        request.Values,
                        request.Port,
                        request.SlaveId,
                        request.StartAddress,request.FloatReversed);

                        if (!isSuccess)
                        {
                            return StatusCode(500, new { error = "Failed to write holding registers." });
                        }
                    }
                    else
                    {
                        GlobalVariables._logger.LogError("unlicensed version maximum 10 requests");
                        return StatusCode(500, new { error = "unlicensed version maximum 10 requests" });
                    }
                }
                else
                {
                    var isSuccess = await _modbusService.WriteHoldingRegistersFloatAsync(
                        request.IpAddress,
                        request.Values,
                        request.Port,
                        request.SlaveId,
                        request.StartAddress, request.FloatReversed);

                    if (!isSuccess)
                    {
                        return StatusCode(500, new { error = "Failed to write holding registers." });
                    }
                }
            }
            catch (ApplicationException e)
            {
                GlobalVariables._logger.LogError("Modbus Service Error.  " + e.InnerException.Message);
                return StatusCode(500, new { error = e.Message });
            }

            catch (Exception ex)
            {
                GlobalVariables._logger.LogError("An unexpected error occurred.  " + ex.Message);
                return StatusCode(500, new { error = "An unexpected error occurred." });
            }
            return Ok(new { message = "Holding registers written successfully." });
        }

        /// <summary>
        /// Double writes with DoubleReversed forwarded; the matching read request instead uses a
        /// property named DoubletReversed.
        /// </summary>
        [HttpPost("WriteDoubleHoldingRegisters")]
        public async Task<IActionResult> WriteDoubleHoldingRegisters([FromBody] WriteDoubleHoldingRegistersRequest request)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            try
            {
                // This is the same static counter the reads use, so reads and writes draw from one
                // allowance.
                if (!GlobalVariables.Activation_Status)
                {
                    GlobalVariables.unlicensedRequetCount += 1;
                    if (GlobalVariables.unlicensedRequetCount < 10)
                    {
                        var isSuccess = await _modbusService.WriteHoldingRegistersDoubleAsync(
                        request.IpAddress,
                        request.Values,
                        request.Port,
                        request.SlaveId,
                        request.StartAddress, request.DoubleReversed);

                        if (!isSuccess)
                        {
                            return StatusCode(500, new { error = "Failed to write holding registers." });
                        }
                    }
                    else
                    {
                        GlobalVariables._logger.LogError("unlicensed version maximum 10 requests");
                        return StatusCode(500, new { error = "unlicensed version maximum 10 requests" });
                    }
                }
                else
                {

                    var isSuccess = await _modbusService.WriteHoldingRegistersDoubleAsync(
                        request.IpAddress,
                        request.Values,
                        request.Port,
                        request.SlaveId,
                        request.StartAddress, request.DoubleReversed);

                    if (!isSuccess)
                    {
                        return StatusCode(500, new { error = "Failed to write holding registers." });
                    }
                }


            }
            catch (ApplicationException e)
            {
                GlobalVariables._logger.LogError("Modbus Service Error.  " + e.InnerException.Message);
                return StatusCode(500, new { error = e.Message });
            }

            catch (Exception ex)
            {
                GlobalVariables._logger.LogError("An unexpected error occurred.  " + ex.Message);
                return StatusCode(500, new { error = "An unexpected error occurred." });
            }
            return Ok(new { message = "Holding registers written successfully." });
        }

        /// <summary>
        /// Long writes, with LongReversed forwarded to the service.
        /// </summary>
        [HttpPost("WriteLongHoldingRegisters")]
        public async Task<IActionResult> WriteLongHoldingRegisters([FromBody] WriteLongHoldingRegistersRequest request)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            try
            {
                // Same pre-write gate: counter values 1 to 9 proceed, and the rest are refused.
                if (!GlobalVariables.Activation_Status)
                {
                    GlobalVariables.unlicensedRequetCount += 1;
                    if (GlobalVariables.unlicensedRequetCount < 10)
                    {
                        var isSuccess = await _modbusService.WriteHoldingRegistersLongAsync(
                          request.IpAddress,
                          request.Values,
                          request.Port,
                          request.SlaveId,
                          request.StartAddress, request.LongReversed);

                        if (!isSuccess)
                        {
                            return StatusCode(500, new { error = "Failed to write holding registers." });
                        }
                    }
                    else
                    {
                        GlobalVariables._logger.LogError("unlicensed version maximum 10 requests");
                        return StatusCode(500, new { error = "unlicensed version maximum 10 requests" });
                    }
                }
                else
                {

                    var isSuccess = await _modbusService.WriteHoldingRegistersLongAsync(
                        request.IpAddress,
                        request.Values,
                        request.Port,
                        request.SlaveId,
                        request.StartAddress, request.LongReversed);

                    if (!isSuccess)
                    {
                        return StatusCode(500, new { error = "Failed to write holding registers." });
                    }

                }
            }
            catch (ApplicationException e)
            {
                GlobalVariables._logger.LogError("Modbus Service Error.  " + e.InnerException.Message);
                return StatusCode(500, new { error = e.Message });
            }

            catch (Exception ex)
            {
                GlobalVariables._logger.LogError("An unexpected error occurred.  " + ex.Message);
                return StatusCode(500, new { error = "An unexpected error occurred." });
            }
            return Ok(new { message = "Holding registers written successfully." });
        }

        /// <summary>
        /// Coil writes take a WriteCoilsRequestModel body, and a successful write replies with a
        /// coil-specific message.
        /// </summary>
        [HttpPost("WriteCoils")]
        public async Task<IActionResult> WriteCoils([FromBody] WriteCoilsRequestModel request)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            try
            {
                // The gate and counter behave as in the register writes.
                if (!GlobalVariables.Activation_Status)
                {
                    GlobalVariables.unlicensedRequetCount += 1;
                    if (GlobalVariables.unlicensedRequetCount < 10)
                    {
                        var isSuccess = await _modbusService.WriteCoilAsync(
                        request.IpAddress,
                        request.Values,
                        request.Port,
                        request.SlaveId,
                        request.StartAddress);

                        if (!isSuccess)
                        {
                            return StatusCode(500, new { error = "Failed to write holding registers." });
                        }
                    }
                    else
                    {
                        GlobalVariables._logger.LogError("unlicensed version maximum 10 requests");
                        return StatusCode(500, new { error = "unlicensed version maximum 10 requests" });
                    }
                }
                else
                {

                    var isSuccess = await _modbusService.WriteCoilAsync(
                        request.IpAddress,
                        request.Values,
                        request.Port,
                        request.SlaveId,
                        request.StartAddress);

                    // In the licensed branch a failed coil write is also logged, and the reply
                    // names coils.
                    if (!isSuccess)
                    {
                        GlobalVariables._logger.LogError("Failed to write Coils.");
                        return StatusCode(500, new { error = "Failed to write Coils." });
                    }

                }
            }
            catch (ApplicationException e)
            {
                GlobalVariables._logger.LogError("Modbus Service Error.  " + e.InnerException.Message);
                return StatusCode(500, new { error = e.Message });
            }

            catch (Exception ex)
            {
                GlobalVariables._logger.LogError("An unexpected error occurred.  " + ex.Message);
                return StatusCode(500, new { error = "An unexpected error occurred." });
            }
            // Reached only after a successful write in either branch.
            return Ok(new { message = "Coils written successfully." });
        }
    }
}
