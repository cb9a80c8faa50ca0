/*
 * Converts between a face-capture frame that keeps its 52 blend-shape weights in one indexed array
 * and a flat DTO that exposes each weight as its own named float property. CreateDTO reads
 * shapeValues by fixed index into the named properties. CreateFaceFrame rebuilds a 52-element
 * array from those properties in the same order, so the two index lists must be edited together.
 * The timestamp crosses as plain seconds, the head rotation is copied as is, and the two eye
 * rotations are packed into a two-element array. The device type is not part of the DTO and is
 * supplied again by the caller on the way back.
 */
using EntityTypes;
using EntityTypes.LiveInputFrames;
using MessagePack;
using Newtonsoft.Json.Converters;
using System.Numerics;

namespace Entities.Connection.Receivers {
    /// <summary>
    /// Plain settable properties with no constructor logic. A freshly built instance has a null
    /// UserProductID, zero weights, all-zero quaternions and a null eyeRotations array until
    /// CreateDTO fills it.
    /// </summary>
    public class FaceFrameDTO {
        public string UserProductID { get; set; }
        /// <summary>
        /// Holds the frame time as seconds in a float. It is taken from the source timestamp's
        /// GetSeconds and turned back into a TimeLong by CreateFaceFrame.
        /// </summary>
        public float TimeStamp { get; set; }

        // Left Eye
        public float eyeBlinkLeft { get; set; }
        public float eyeLookDownLeft { get; set; }
        public float eyeLookInLeft { get; set; }
        public float eyeLookOutLeft { get; set; }
        public float eyeLookUpLeft { get; set; }
        public float eyeSquintLeft { get; set; }
        public float eyeWideLeft { get; set; }

        // Right Eye
        public float eyeBlinkRight { get; set; }
        public float eyeLookDownRight { get; set; }
        public float eyeLookInRight { get; set; }
        public float eyeLookOutRight { get; set; }
        public float eyeLookUpRight { get; set; }
        public float eyeSquintRight { get; set; }
        public float eyeWideRight { get; set; }

        // Jaw
        public float jawForward { get; set; }
        public float jawLeft { get; set; }
        public float jawRight { get; set; }
        public float jawOpen { get; set; }

        // Mouth
        public float mouthClose { get; set; }
        public float mouthFunnel { get; set; }
        public float mouthPucker { get; set; }
        public float mouthLeft { get; set; }
        public float mouthRight { get; set; }

        public float mouthSmileLeft { get; set; }
        public float mouthSmileRight { get; set; }
        public float mouthFrownLeft { get; set; }
        public float mouthFrownRight { get; set; }
        public float mouthDimpleLeft { get; set; }
        public float mouthDimpleRight { get; set; }
        public float mouthStretchLeft { get; set; }
        public float mouthStretchRight { get; set; }

        public float mouthRollLower { get; set; }
        public float mouthRollUpper { get; set; }
        public float mouthShrugLower { get; set; }
        public float mouthShrugUpper { get; set; }
        public float mouthPressLeft { get; set; }
        public float mouthPressRight { get; set; }
        public float mouthLowerDownLeft { get; set; }
        public float mouthLowerDownRight { get; set; }
        public float mouthUpperUpLeft { get; set; }
        public float mouthUpperUpRight { get; set; }

        // Brow
        public float browDownLeft { get; set; }
        public float browDownRight { get; set; }
        public float browInnerUp { get; set; }
        public float browOuterUpLeft { get; set; }
        public float browOuterUpRight { get; set; }

        // Cheek
        public float cheekPuff { get; set; }
        public float cheekSquintLeft { get; set; }
        public float cheekSquintRight { get; set; }

        // Nose
        public float noseSneerLeft { get; set; }
        public float noseSneerRight { get; set; }

        // Tongue
        public float tongueOut { get; set; }

        // Head transform
        public Quaternion headRotation { get; set; }
        /// <summary>
        /// Index 0 is the left eye and index 1 the right eye, the order CreateDTO writes and
        /// CreateFaceFrame reads.
        /// </summary>
        public Quaternion[] eyeRotations { get; set; }

        /// <summary>
        /// Copies every field out of the frame. faceFrame must be non-null and its shapeValues must
        /// hold at least 52 entries, or the indexing throws; entries past index 51 are dropped.
        /// </summary>
        public static FaceFrameDTO CreateDTO(FaceFrame faceFrame) {
            FaceFrameDTO ff = new FaceFrameDTO();
            ff.UserProductID = faceFrame.UserProductID;

            ff.TimeStamp = faceFrame.TimeStamp.GetSeconds();

            // Index layout: 0–6 left eye, 7–13 right eye, 14–17 jaw, 18–40 mouth, 41–45 brow,
            // 46–48 cheek, 49–50 nose, 51 tongue. CreateFaceFrame's initializer lists the
            // properties in exactly this order.
            ff.eyeBlinkLeft = faceFrame.shapeValues[0];
            ff.eyeLookDownLeft = faceFrame.shapeValues[1];
            ff.eyeLookInLeft = faceFrame.shapeValues[2];
            ff.eyeLookOutLeft = faceFrame.shapeValues[3];
            ff.eyeLookUpLeft = faceFrame.shapeValues[4];
            ff.eyeSquintLeft = faceFrame.shapeValues[5];
            ff.eyeWideLeft = faceFrame.shapeValues[6];
            ff.eyeBlinkRight = faceFrame.shapeValues[7];
            ff.eyeLookDownRight = faceFrame.shapeValues[8];
            ff.eyeLookInRight = faceFrame.shapeValues[9];
            ff.eyeLookOutRight = faceFrame.shapeValues[10];
            ff.eyeLookUpRight = faceFrame.shapeValues[11];
            ff.eyeSquintRight = faceFrame.shapeValues[12];
            ff.eyeWideRight = faceFrame.shapeValues[13];
            ff.jawForward = faceFrame.shapeValues[14];
            ff.jawLeft = faceFrame.shapeValues[15];
            ff.jawRight = faceFrame.shapeValues[16];
            ff.jawOpen = faceFrame.shapeValues[17];
            ff.mouthClose = faceFrame.shapeValues[18];
            ff.mouthFunnel = faceFrame.shapeValues[19];
            ff.mouthPucker = faceFrame.shapeValues[20];
            ff.mouthLeft = faceFrame.shapeValues[21];
            ff.mouthRight = faceFrame.shapeValues[22];
            ff.mouthSmileLeft = faceFrame.shapeValues[23];
            ff.mouthSmileRight = faceFrame.shapeValues[24];
            ff.mouthFrownLeft = faceFrame.shapeValues[25];
            ff.mouthFrownRight = faceFrame.shapeValues[26];
            ff.mouthDimpleLeft = faceFrame.shapeValues[27];
            ff.mouthDimpleRight = faceFrame.shapeValues[28];
            ff.mouthStretchLeft = faceFrame.shapeValues[29];
            ff.mouthStretchRight = faceFrame.shapeValues[30];
            ff.mouthRollLower = faceFrame.shapeValues[31];
            ff.mouthRollUpper = faceFrame.shapeValues[32];
            ff.mouthShrugLower = faceFrame.shapeValues[33];
            ff.mouthShrugUpper = faceFrame.shapeValues[34];
            ff.mouthPressLeft = faceFrame.shapeValues[35];
            ff.mouthPressRight = faceFrame.shapeValues[36];
            ff.mouthLowerDownLeft = faceFrame.shapeValues[37];
            ff.mouthLowerDownRight = faceFrame.shapeValues[38];
            ff.mouthUpperUpLeft = faceFrame.shapeValues[39];
            ff.mouthUpperUpRight = faceFrame.shapeValues[40];
            ff.browDownLeft = faceFrame.shapeValues[41];
            ff.browDownRight = faceFrame.shapeValues[42];
            ff.browInnerUp = faceFrame.shapeValues[43];
            ff.browOuterUpLeft = faceFrame.shapeValues[44];
            ff.browOuterUpRight = faceFrame.shapeValues[45];
            ff.cheekPuff = faceFrame.shapeValues[46];
            ff.cheekSquintLeft = faceFrame.shapeValues[47];
            ff.cheekSquintRight = faceFrame.shapeValues[48];
            ff.noseSneerLeft = faceFrame.shapeValues[49];
            ff.noseSneerRight = faceFrame.shapeValues[50];
            ff.tongueOut = faceFrame.shapeValues[51];

            ff.headRotation = faceFrame.headRotation;
            // Quaternion is a struct, so both eye rotations are copied by value into a new array,
            // and later changes to the frame's rotations do not reach this DTO.
            ff.eyeRotations = new Quaternion[2] { faceFrame.leftEyeRotation, faceFrame.rightEyeRotation };

            return ff;
        }

        /// <summary>
        /// Rebuilds a frame from a DTO, which must be non-null. The DTO carries no device type, so
        /// the caller passes one, and GENERIC is used when it is omitted.
        /// </summary>
        public static FaceFrame CreateFaceFrame(FaceFrameDTO faceFrame, FaceCaptureSourceDevice sourceDeviceType = FaceCaptureSourceDevice.GENERIC) {
            FaceFrame fr = new FaceFrame();
            fr.UserProductID = faceFrame.UserProductID;
            // The float seconds value is handed to a TimeLong constructor, so the round trip keeps
            // only the precision of the float stored in the DTO.
            fr.TimeStamp = new TimeLong(faceFrame.TimeStamp);
            fr.deviceType = sourceDeviceType;

            // A new 52-element array is built on every call, and its order must match the indices
            // read in CreateDTO; for example, position 17 is jawOpen, which CreateDTO read from
            // shapeValues[17].
            fr.shapeValues = new float[52] { faceFrame.eyeBlinkLeft, faceFrame.eyeLookDownLeft, faceFrame.eyeLookInLeft, faceFrame.eyeLookOutLeft,
                faceFrame.eyeLookUpLeft, faceFrame.eyeSquintLeft, faceFrame.eyeWideLeft, faceFrame.eyeBlinkRight, faceFrame.eyeLookDownRight,
                faceFrame.eyeLookInRight,faceFrame.eyeLookOutRight, faceFrame.eyeLookUpRight, faceFrame.eyeSquintRight, faceFrame.eyeWideRight,
                faceFrame.jawForward, faceFrame.jawLeft, faceFrame.jawRight, faceFrame.jawOpen, faceFrame.mouthClose, faceFrame.mouthFunnel, faceFrame.mouthPucker,
                faceFrame.mouthLeft, faceFrame.mouthRight, faceFrame.mouthSmileLeft, faceFrame.mouthSmileRight, faceFrame.mouthFrownLeft, faceFrame.mouthFrownRight,
                faceFrame.mouthDimpleLeft, faceFrame.mouthDimpleRight, faceFrame.mouthStretchLeft, faceFrame.mouthStretchRight, faceFrame.mouthRollLower,
                faceFrame.mouthRollUpper, faceFrame.mouthShrugLower, faceFrame.mouthShrugUpper, faceFrame.mouthPressLeft, faceFrame.mouthPressRight,
                faceFrame.mouthLowerDownLeft, faceFrame.mouthLowerDownRight, faceFrame.mouthUpperUpLeft, faceFrame.mouthUpperUpRight, faceFrame.browDownLeft,
                faceFrame.browDownRight, faceFrame.browInnerUp, faceFrame.browOuterUpLeft, faceFrame.browOuterUpRight, faceFrame.cheekPuff, faceFrame.cheekSquintLeft,
                faceFrame.cheekSquintRight, faceFrame.noseSneerLeft, faceFrame.noseSneerRight, faceFrame.tongueOut };

            fr.headRotation = faceFrame.headRotation;
            // A null eyeRotations array, as on a DTO never filled by CreateDTO, gives identity
            // rotations for both eyes. A non-null array needs at least two elements, or reading
            // index 1 throws.
            fr.leftEyeRotation = faceFrame.eyeRotations?[0] ?? Quaternion.Identity;
            fr.rightEyeRotation = faceFrame.eyeRotations?[1] ?? Quaternion.Identity;

            return fr;
        }
    }
}
